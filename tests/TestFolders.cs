/*
 * Gives tests a unique, newly created temporary folder per call, and the full path of the built
 * SimHub output that the host-based tests run against.
 */
using System;
using System.IO;

namespace DalroLia.V2.Tests
{
    internal static class TestFolders
    {
        internal static readonly string SimHub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../out/SimHub"));

        internal static string New()
        {
            string path = Path.Combine(Path.GetTempPath(), "dalrolia-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
