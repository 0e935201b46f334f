/*
 * Root data contract of the manifest JSON: a version number and the list of installed entries,
 * which can deserialize as null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace VelvoTro.Models
{
    [DataContract]
    public class LocalDocManifest
    {
        [DataMember(Name = "manifestVersion")]
        public int ManifestVersion { get; set; }

        [DataMember(Name = "installed")]
        public List<InstalledDocEntry> Installed { get; set; }
    }
}
