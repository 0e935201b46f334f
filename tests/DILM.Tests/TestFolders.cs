using System;
using System.IO;

namespace DILM.Tests
{
    /// <summary>A new empty folder under the temp folder for each test.</summary>
    internal static class TestFolders
    {
        public static string New()
        {
            string folder = Path.Combine(Path.GetTempPath(), "DILM.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
