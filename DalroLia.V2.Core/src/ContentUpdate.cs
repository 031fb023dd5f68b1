/*
 * Defines the states a hub update can be in, with UpdateAvailable as a second name for Available,
 * and a struct carrying track length, sector and lap-position evidence.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core {
    public enum HubUpdateState { Checking, Current, Available, Downloading, Ready, Offline, Failed, UpdateAvailable = Available }
    public struct ContentTrackEvidence { public bool LogLength; public bool LogSector; public double LengthMetres; public int SectorIndex; public double? LapDistancePercent; }
}
