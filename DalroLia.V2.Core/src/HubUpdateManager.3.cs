/*
 * Data types for the hub's own update check: the states it can report, the release manifest read
 * from JSON, and the status object that carries the result back to callers.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace DalroLia.V2.Core
{
    public enum HubUpdateState { NotInstalled, Current, UpdateAvailable, Unavailable }

    /// <summary>
    /// The lower-case property names match the manifest's JSON keys for JavaScriptSerializer.
    /// </summary>
    public sealed class HubReleaseManifest
    {
        public int schemaVersion { get; set; }
        public string appId { get; set; }
        public string channel { get; set; }
        public string version { get; set; }
        public string packageUrl { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }
        public string published { get; set; }
    }

    public sealed class HubUpdateStatus
    {
        public HubUpdateState State { get; set; }
        public string InstalledVersion { get; set; }
        public HubReleaseManifest Release { get; set; }
        public string Message { get; set; }
        public string InstallerPath { get; set; }
    }
}
