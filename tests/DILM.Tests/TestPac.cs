using System.IO;
using System.IO.Compression;
using System.Text;

namespace DILM.Tests
{
    /// <summary>Writes PAC archives (zip files of scripts and .ispac projects) laid out as 002 writes them.</summary>
    internal static class TestPac
    {
        /// <summary>Writes a PAC with these entries (name, text or .ispac bytes) and returns its path.</summary>
        public static string Write(string fileName, params (string Entry, object Content)[] entries)
        {
            string path = Path.Combine(TestFolders.New(), fileName);
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var (entry, content) in entries)
                {
                    using (Stream stream = zip.CreateEntry(entry).Open())
                    {
                        byte[] bytes = content as byte[] ?? Encoding.UTF8.GetBytes((string)content);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            return path;
        }
    }
}
