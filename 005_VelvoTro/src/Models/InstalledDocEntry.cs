/*
 * Data contract for one item of the manifest's installed array; each DataMember name maps a
 * camelCase JSON field to a property. Every field is a string, including the hash and install
 * time, so reading the manifest checks none of their formats.
 */
using System.Runtime.Serialization;

namespace VelvoTro.Models
{
    [DataContract]
    public class InstalledDocEntry
    {
        [DataMember(Name = "productKey")]
        public string ProductKey { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        [DataMember(Name = "docVersion")]
        public string DocVersion { get; set; }

        [DataMember(Name = "installPath")]
        public string InstallPath { get; set; }

        [DataMember(Name = "indexPath")]
        public string IndexPath { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        [DataMember(Name = "sourceUrl")]
        public string SourceUrl { get; set; }

        [DataMember(Name = "installedUtc")]
        public string InstalledUtc { get; set; }
    }
}
