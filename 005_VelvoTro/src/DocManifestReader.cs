/*
 * Finds and reads the local documentation manifest, a JSON file under the documentation root, and
 * answers lookups by product key. DocumentationRoot uses the configured override when there is
 * one, and otherwise a folder under the user's local application data. ManifestPath adds
 * manifest.json to that root. Load parses the file again on every call, so Find and IsInstalled
 * always reflect the current file. A missing, unreadable or malformed file yields an empty
 * manifest instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using VelvoTro.Models;

namespace VelvoTro
{
    /// <summary>Read-only access to %LocalAppData%\DILMSuite\Documentation\manifest.json.</summary>
    public static class DocManifestReader
    {
        public static string DocumentationRoot
        {
            get
            {
                // A non-empty override from VelvoTroConfig always wins; an empty string counts as
                // unset.
                if (!string.IsNullOrEmpty(VelvoTroConfig.DocumentationRootOverride))
                    return VelvoTroConfig.DocumentationRootOverride;

                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GARBEBEXSuite",
                    "Documentation");
            }
        }

        public static string ManifestPath => Path.Combine(DocumentationRoot, "manifest.json");

        public static LocalDocManifest Load()
        {
            try
            {
                var path = ManifestPath;
                // A missing file means nothing is installed, reported as version 1 with an empty
                // list.
                if (!File.Exists(path))
                    return new LocalDocManifest { ManifestVersion = 1, Installed = new List<InstalledDocEntry>() };

                using (var fs = File.OpenRead(path))
                {
                    var serializer = new DataContractJsonSerializer(typeof(LocalDocManifest));
                    var manifest = serializer.ReadObject(fs) as LocalDocManifest;
                    // A null result, or a manifest whose installed array is absent, is patched so
                    // callers never get null; note this path leaves ManifestVersion at 0, unlike
                    // the other empty results.
                    if (manifest == null)
                        manifest = new LocalDocManifest();
                    if (manifest.Installed == null)
                        manifest.Installed = new List<InstalledDocEntry>();
                    return manifest;
                }
            }
            catch
            {
                // The bare catch treats IO, access and serialization errors alike, so a corrupt
                // manifest looks the same as one listing nothing.
                return new LocalDocManifest { ManifestVersion = 1, Installed = new List<InstalledDocEntry>() };
            }
        }

        public static InstalledDocEntry Find(string productKey)
        {
            if (string.IsNullOrWhiteSpace(productKey))
                return null;
            var list = Load().Installed;
            if (list == null)
                return null;
            // Keys match case-insensitively with ordinal rules, so "Foo" finds "FOO"; if the file
            // lists a key twice, the first entry in file order wins.
            return list.FirstOrDefault(e => string.Equals(e.ProductKey, productKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when manifest lists the product and its index file exists.</summary>
        public static bool IsInstalled(string productKey)
        {
            var entry = Find(productKey);
            return entry != null &&
                   !string.IsNullOrEmpty(entry.IndexPath) &&
                   File.Exists(entry.IndexPath);
        }
    }
}
