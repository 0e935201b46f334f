/*
 * Pulls one package file out of a project deployment archive held in memory. The bytes are opened
 * read-only as a zip, the first entry whose file name or full path matches packageFileName
 * ignoring case is found, and its decompressed bytes are returned.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace CatalogBase
{
    public static class IspacPackageExtractor
    {
        public static byte[] ExtractDtsxBytes(byte[] ispacBytes, string packageFileName)
        {
            if (ispacBytes == null || ispacBytes.Length == 0)
            {
                throw new ArgumentException("ispacBytes is empty.", nameof(ispacBytes));
            }

            if (string.IsNullOrWhiteSpace(packageFileName))
            {
                throw new ArgumentException("packageFileName is required.", nameof(packageFileName));
            }

            // Bytes that are not a valid zip make the ZipArchive constructor throw
            // InvalidDataException.
            using (MemoryStream ms = new MemoryStream(ispacBytes, false))
            using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read, false))
            {
                // Matching on Name or FullName lets callers pass either a bare file name or a path
                // inside the archive; if several entries match, the first in archive order wins.
                ZipArchiveEntry dtsxEntry = archive.Entries.FirstOrDefault(e =>
                    string.Equals(e.Name, packageFileName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(e.FullName, packageFileName, StringComparison.OrdinalIgnoreCase));

                if (dtsxEntry == null)
                {
                    // A missing entry throws instead of returning null or an empty array.
                    throw new InvalidOperationException("Package '" + packageFileName + "' was not found in the source project stream.");
                }

                using (Stream entryStream = dtsxEntry.Open())
                using (MemoryStream output = new MemoryStream())
                {
                    entryStream.CopyTo(output);
                    return output.ToArray();
                }
            }
        }
    }
}
