/*
 * Defines the data shapes that Newtonsoft.Json maps to and from manifest JSON, with each property
 * bound to its JSON key by JsonProperty. Content items nest as a tree of the same type.
 * Parameters, environment references and their mappings are flat records, except that each
 * reference owns a list of mappings. None of the classes contains any logic.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CatalogBase
{
    /// <summary>
    /// Every child list holds this same type, so an item can nest to any depth through properties,
    /// variables, constraints, handlers, executables or components.
    /// </summary>
    class CBManifestContentItem
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("category")]
        public string Category { get; set; }

        /// <summary>
        /// With NullValueHandling.Ignore, serializing leaves out a null property entirely, and a
        /// JSON null is skipped on read. Name and Category lack this setting, so they are written
        /// out as explicit nulls.
        /// </summary>
        [JsonProperty("executableType", NullValueHandling = NullValueHandling.Ignore)]
        public string ExecutableType { get; set; }

        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public string Value { get; set; }

        /// <summary>
        /// The JSON key "hash" differs from the property name. Renaming the property leaves the
        /// JSON format unchanged, but editing the key string breaks reading of existing manifests.
        /// </summary>
        [JsonProperty("hash", NullValueHandling = NullValueHandling.Ignore)]
        public string NormalizedHash { get; set; }

        [JsonProperty("hashNoVersionGuid", NullValueHandling = NullValueHandling.Ignore)]
        public string NormalizedHashNoVersionGuid { get; set; }

        [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
        public string Source { get; set; }

        [JsonProperty("encoding", NullValueHandling = NullValueHandling.Ignore)]
        public string Encoding { get; set; }

        /// <summary>
        /// These lists have no initializer, so each stays null when its key is absent. Code that
        /// walks the tree must check every list for null.
        /// </summary>
        [JsonProperty("properties", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> Properties { get; set; }

        [JsonProperty("variables", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> Variables { get; set; }

        [JsonProperty("precedenceConstraints", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> PrecedenceConstraints { get; set; }

        [JsonProperty("eventHandlers", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> EventHandlers { get; set; }

        [JsonProperty("executables", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> Executables { get; set; }

        [JsonProperty("components", NullValueHandling = NullValueHandling.Ignore)]
        public List<CBManifestContentItem> Components { get; set; }
    }

    /// <summary>
    /// No property here sets NullValueHandling, so serializing writes null strings explicitly.
    /// </summary>
    class CBManifestParameter
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("defaultValue")]
        public string DefaultValue { get; set; }

        [JsonProperty("dataType")]
        public string DataType { get; set; }

        /// <summary>
        /// A missing bool key deserializes as false, so an absent "sensitive" or "required" reads
        /// the same as an explicit false.
        /// </summary>
        [JsonProperty("sensitive")]
        public bool Sensitive { get; set; }

        [JsonProperty("required")]
        public bool Required { get; set; }

        [JsonProperty("referencedVariableName")]
        public string ReferencedVariableName { get; set; }

        [JsonProperty("objectType")]
        public int ObjectType { get; set; }

        /// <summary>
        /// A missing key leaves the long at 0, which cannot be told apart from an explicit 0.
        /// </summary>
        [JsonProperty("parameterId")]
        public long ParameterId { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("valueState")]
        public string ValueState { get; set; }

        [JsonProperty("valueSet")]
        public bool ValueSet { get; set; }

        [JsonProperty("designDefaultValue")]
        public string DesignDefaultValue { get; set; }
    }

    class CBManifestReference
    {
        [JsonProperty("environmentName")]
        public string EnvironmentName { get; set; }

        [JsonProperty("environmentFolderName")]
        public string EnvironmentFolderName { get; set; }

        [JsonProperty("referenceType")]
        public string ReferenceType { get; set; }

        [JsonProperty("broken")]
        public bool Broken { get; set; }

        [JsonProperty("referenceId")]
        public long ReferenceId { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("environmentId")]
        public long EnvironmentId { get; set; }

        [JsonProperty("environmentFolderId")]
        public long EnvironmentFolderId { get; set; }

        /// <summary>
        /// The initializer gives an empty list when "mappings" is absent. Newtonsoft fills this
        /// existing list when the key is present, but an explicit JSON null sets the property to
        /// null.
        /// </summary>
        [JsonProperty("mappings")]
        public List<CBManifestReferenceMapping> Mappings { get; set; } = new List<CBManifestReferenceMapping>();
    }

    /// <summary>
    /// Each field maps one JSON key of a single mapping entry under a reference's "mappings" array.
    /// </summary>
    class CBManifestReferenceMapping
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("parameterToEnvironmentVariableName")]
        public string ParameterToEnvironmentVariableName { get; set; }

        [JsonProperty("environmentVariableToParameterName")]
        public string EnvironmentVariableToParameterName { get; set; }

        [JsonProperty("environmentVariableName")]
        public string EnvironmentVariableName { get; set; }

        [JsonProperty("parameterName")]
        public string ParameterName { get; set; }

        [JsonProperty("sensitive")]
        public bool Sensitive { get; set; }
    }

}
