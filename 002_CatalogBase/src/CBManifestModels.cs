/*
 * Defines the model for catalog.manifest.json as plain classes whose properties map to camelCase
 * JSON keys through Newtonsoft's JsonProperty attribute. CBManifestExport fills these objects from
 * the catalog model and serializes the root CBManifest; the tree runs from manifest to folders,
 * then to environments and projects, packages and package contents. List properties start as empty
 * lists, so the builders can call Add without null checks and an unfilled collection is written as
 * [] rather than null. Within these classes, only package contents and their sections are marked
 * to be left out when null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CatalogBase
{
    // ---------------------------------------------------------------
    //  catalog.manifest.json model.
    //  Preserves all SSISDB object identifiers, so that full export
    //  and manifest backed runtime export produce identical file
    //  structures and object file names.
    // ---------------------------------------------------------------

    internal class CBManifestNameValue
    {
        /// <summary>
        /// Generic name/value pair used for catalogProperties; both keys are written even when
        /// their values are null.
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// Root object serialized by BuildJson and BuildFolderJson; serverName holds the instance name
    /// as given, not its file-safe form.
    /// </summary>
    internal class CBManifest
    {
        [JsonProperty("manifestVersion")]
        public string ManifestVersion { get; set; }
        [JsonProperty("generatedBy")]
        public string GeneratedBy { get; set; }
        [JsonProperty("generatorVersion")]
        public string GeneratorVersion { get; set; }
        [JsonProperty("serverName")]
        public string ServerName { get; set; }
        [JsonProperty("catalogName")]
        public string CatalogName { get; set; }
        /// <summary>
        /// Filled only by the full-catalog build, so it stays an empty array in single-folder
        /// manifests.
        /// </summary>
        [JsonProperty("catalogProperties")]
        public List<CBManifestNameValue> CatalogProperties { get; set; } = new List<CBManifestNameValue>();
        /// <summary>
        /// Holds every folder of the catalog for a catalog export, or exactly one folder for a
        /// folder export.
        /// </summary>
        [JsonProperty("folders")]
        public List<CBManifestFolder> Folders { get; set; } = new List<CBManifestFolder>();
    }

    internal class CBManifestFolder
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        /// <summary>
        /// Dates and times are kept as strings throughout these classes, so their text is whatever
        /// the source model holds, with no parsing or formatting during serialization.
        /// </summary>
        [JsonProperty("createdDate")]
        public string CreatedDate { get; set; }
        [JsonProperty("createdByName")]
        public string CreatedByName { get; set; }
        /// <summary>
        /// Identifiers are long throughout these classes, while ProjectLsn on projects is an int.
        /// </summary>
        [JsonProperty("folderId")]
        public long FolderId { get; set; }
        [JsonProperty("environments")]
        public List<CBManifestEnvironment> Environments { get; set; } = new List<CBManifestEnvironment>();
        [JsonProperty("projects")]
        public List<CBManifestProject> Projects { get; set; } = new List<CBManifestProject>();
    }

    /// <summary>
    /// Environment entry; variables are added in case-insensitive name order by the exporter.
    /// </summary>
    internal class CBManifestEnvironment
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("createdTime")]
        public string CreatedTime { get; set; }
        [JsonProperty("createdByName")]
        public string CreatedByName { get; set; }
        [JsonProperty("environmentId")]
        public long EnvironmentId { get; set; }
        [JsonProperty("variables")]
        public List<CBManifestEnvironmentVariable> Variables { get; set; } = new List<CBManifestEnvironmentVariable>();
    }

    /// <summary>
    /// Value is null for sensitive variables while sensitive stays true, so a redaction can be told
    /// apart from a missing value; objectType is an int copied unchanged.
    /// </summary>
    internal class CBManifestEnvironmentVariable
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("value")]
        public string Value { get; set; }
        [JsonProperty("dataType")]
        public string DataType { get; set; }
        [JsonProperty("sensitive")]
        public bool Sensitive { get; set; }
        [JsonProperty("variableId")]
        public long VariableId { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("objectType")]
        public int ObjectType { get; set; }
    }

    /// <summary>
    /// Project entry; description holds the project description, or the general description when
    /// that is empty.
    /// </summary>
    internal class CBManifestProject
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("versionMajor")]
        public int VersionMajor { get; set; }
        [JsonProperty("versionMinor")]
        public int VersionMinor { get; set; }
        [JsonProperty("versionBuild")]
        public int VersionBuild { get; set; }
        [JsonProperty("validationStatus")]
        public string ValidationStatus { get; set; }
        [JsonProperty("lastDeployedTime")]
        public string LastDeployedTime { get; set; }
        [JsonProperty("deployedByName")]
        public string DeployedByName { get; set; }
        [JsonProperty("createdTime")]
        public string CreatedTime { get; set; }
        [JsonProperty("projectId")]
        public long ProjectId { get; set; }
        /// <summary>
        /// Unlike the identifier fields, this is a 32-bit int.
        /// </summary>
        [JsonProperty("projectLsn")]
        public int ProjectLsn { get; set; }
        [JsonProperty("availableDeploymentsCount")]
        public int AvailableDeploymentsCount { get; set; }
        [JsonProperty("lastValidationTime")]
        public string LastValidationTime { get; set; }
        [JsonProperty("parameters")]
        public List<CBManifestParameter> Parameters { get; set; } = new List<CBManifestParameter>();
        [JsonProperty("packages")]
        public List<CBManifestPackage> Packages { get; set; } = new List<CBManifestPackage>();
        [JsonProperty("connections")]
        public List<CBManifestConnection> Connections { get; set; } = new List<CBManifestConnection>();
        [JsonProperty("references")]
        public List<CBManifestReference> References { get; set; } = new List<CBManifestReference>();
    }

    /// <summary>
    /// Connection entry; scope holds the ToString text of the source scope, and parameters and
    /// references nest here as they do on projects.
    /// </summary>
    internal class CBManifestConnection
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("scope")]
        public string Scope { get; set; }
        [JsonProperty("parameters")]
        public List<CBManifestParameter> Parameters { get; set; } = new List<CBManifestParameter>();
        [JsonProperty("references")]
        public List<CBManifestReference> References { get; set; } = new List<CBManifestReference>();
    }

    /// <summary>
    /// Package entry; entryPoint is a bool set only when the numeric source value equals 1.
    /// </summary>
    internal class CBManifestPackage
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("description")]
        public string Description { get; set; }
        [JsonProperty("versionMajor")]
        public int VersionMajor { get; set; }
        [JsonProperty("versionMinor")]
        public int VersionMinor { get; set; }
        [JsonProperty("versionBuild")]
        public int VersionBuild { get; set; }
        [JsonProperty("entryPoint")]
        public bool EntryPoint { get; set; }
        [JsonProperty("validationStatus")]
        public string ValidationStatus { get; set; }
        [JsonProperty("packageGuid")]
        public string PackageGuid { get; set; }
        [JsonProperty("packageId")]
        public long PackageId { get; set; }
        [JsonProperty("lastValidationTime")]
        public string LastValidationTime { get; set; }
        [JsonProperty("versionComments")]
        public string VersionComments { get; set; }
        [JsonProperty("versionGuid")]
        public string VersionGuid { get; set; }
        /// <summary>
        /// Ignore removes the whole contents key for packages with no loaded content, rather than
        /// writing "contents": null.
        /// </summary>
        [JsonProperty("contents", NullValueHandling = NullValueHandling.Ignore)]
        public CBManifestPackageContents Contents { get; set; }
        [JsonProperty("parameters")]
        public List<CBManifestParameter> Parameters { get; set; } = new List<CBManifestParameter>();
        [JsonProperty("connections")]
        public List<CBManifestConnection> Connections { get; set; } = new List<CBManifestConnection>();
        [JsonProperty("references")]
        public List<CBManifestReference> References { get; set; } = new List<CBManifestReference>();
    }

    /// <summary>
    /// Package-content tree node.
    /// All child collections are null (omitted via NullValueHandling on the parent/item)
    /// when not present.
    /// </summary>
    internal class CBManifestPackageContents
    {
        /// <summary>
        /// packageProperties is a single item and the other sections are lists; the exporter
        /// returns null for empty lists, so with Ignore an empty section never appears as [].
        /// </summary>
        [JsonProperty("packageProperties", NullValueHandling = NullValueHandling.Ignore)]
        public CBManifestContentItem PackageProperties { get; set; }
        [JsonProperty("connectionManagers", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> ConnectionManagers { get; set; }
        [JsonProperty("logProviders", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> LogProviders { get; set; }
        [JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> Variables { get; set; }
        [JsonProperty("parameters", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> Parameters { get; set; }
        [JsonProperty("precedenceConstraints", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> PrecedenceConstraints { get; set; }
        [JsonProperty("eventHandlers", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> EventHandlers { get; set; }
        [JsonProperty("executables", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> Executables { get; set; }
    }
}
