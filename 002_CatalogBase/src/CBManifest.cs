/*
 * Plain data classes that Newtonsoft.Json fills from a manifest file. They nest as catalog, then
 * folders, then environments with their variables and projects with their connections, parameters,
 * packages and references, and package contents form a recursive tree of CBManifestContentItem.
 * CBManifestImport reads these objects and rebuilds the CB graph from them, matching levels to
 * each other by name. It swaps a synthetic id for any zero id and treats a null list as empty.
 * String fields such as Scope, ValueState and ReferenceType are parsed case-insensitively, with a
 * fallback when they are blank or unparsable.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CatalogBase
{
	// ===================================================================================
	// DTOs for deserializing a CatalogBase manifest (.cbmanifest / .cbjson)
	// -----------------------------------------------------------------------------------
	// Every member is public and defaulted, and all properties are deserialized by name,
	// so unknown or newer members are simply ignored.
	// ===================================================================================

	public class CBManifest
	{
		public string MetadataType { get; set; }
		public string ManifestSchemaVersion { get; set; }
		public string ExportTimestamp { get; set; }
		public string Generator { get; set; }
		/// <summary>
		/// When this is null or empty, the importer names the server "(manifest)".
		/// </summary>
		public string ServerName { get; set; }
		/// <summary>
		/// When this is null or empty, the importer uses its built-in default catalog name.
		/// </summary>
		public string CatalogName { get; set; }
		/// <summary>
		/// Each pair becomes one catalog property node, whose path ends in "Catalog
		/// Properties\&lt;Name&gt;\".
		/// </summary>
		public List<CBManifestNameValue> CatalogProperties { get; set; }
		public List<CBManifestFolder> Folders { get; set; }
	}

	public class CBManifestNameValue
	{
		public string Name { get; set; }
		public string Value { get; set; }
	}

	public class CBManifestFolder
	{
		public string Name { get; set; }
		/// <summary>
		/// A value of 0 (also the value when the member is missing) makes the importer assign a
		/// synthetic id from 1000000000 upward.
		/// </summary>
		public long FolderId { get; set; }
		public string Description { get; set; }
		public string CreatedByName { get; set; }
		public string CreatedDate { get; set; }
		public bool HasPackages { get; set; }
		public List<CBManifestEnvironment> Environments { get; set; }
		public List<CBManifestProject> Projects { get; set; }
	}

	public class CBManifestEnvironment
	{
		public string Name { get; set; }
		public string FolderName { get; set; }
		public long EnvironmentId { get; set; }
		public string Description { get; set; }
		public string CreatedByName { get; set; }
		/// <summary>
		/// This timestamp is a DateTime, unlike the string timestamps elsewhere. A JSON value that
		/// is not a date makes deserialization throw, and the whole import fails. A missing value
		/// leaves default(DateTime).
		/// </summary>
		public DateTime CreatedTime { get; set; }
		public List<CBManifestEnvironmentVariable> Variables { get; set; }
	}

	public class CBManifestEnvironmentVariable
	{
		public long VariableId { get; set; }
		public string Name { get; set; }
		/// <summary>
		/// This is the simple name of a System type, for example "Int32" or "Boolean". It drives
		/// how Value is converted, and a blank or "String" keeps Value as text.
		/// </summary>
		public string DataType { get; set; }
		public string Description { get; set; }
		/// <summary>
		/// Invariant-culture text; "1.5" with DataType "Double" becomes 1.5 on any machine culture,
		/// and text that fails conversion stays a string.
		/// </summary>
		public string Value { get; set; }
		/// <summary>
		/// This is nullable so that a missing member can be told apart from false. It is passed to
		/// the variable unchanged.
		/// </summary>
		public bool? Sensitive { get; set; }
		public string ObjectType { get; set; }
	}

	public class CBManifestProject
	{
		public long ProjectId { get; set; }
		public string Name { get; set; }
		public string FolderName { get; set; }
		public long ProjectLsn { get; set; }
		public int ValidationStatus { get; set; }
		public string Description { get; set; }
		public string CreatedTime { get; set; }
		public string DeployedByName { get; set; }
		public string LastDeployedTime { get; set; }
		public int AvailableDeploymentsCount { get; set; }
		public string LastValidationTime { get; set; }
		public List<CBManifestConnection> Connections { get; set; }
		public List<CBManifestParameter> Parameters { get; set; }
		public List<CBManifestPackage> Packages { get; set; }
		public List<CBManifestReference> References { get; set; }
	}

	public class CBManifestConnection
	{
		public string Name { get; set; }
		public string Type { get; set; }
		public long ProjectConnectionLsn { get; set; }
		public string ServerName { get; set; }
		public string DatabaseName { get; set; }
		public string InitialCatalog { get; set; }
		public string UserName { get; set; }
		public string Password { get; set; }
		public string ConnectionString { get; set; }
		public List<CBManifestParameter> Parameters { get; set; }
		public List<CBManifestReference> References { get; set; }
	}

	public class CBManifestParameter
	{
		public long ParameterId { get; set; }
		public string Name { get; set; }
		/// <summary>
		/// This is parsed against CBReference.EnumReferenceScope ignoring case. When it is blank or
		/// invalid, the parameter takes the scope of the node it is listed under.
		/// </summary>
		public string Scope { get; set; }
		public string DataType { get; set; }
		/// <summary>
		/// When ValueState is absent, a non-empty name here makes the state Referenced, and
		/// otherwise it becomes Design.
		/// </summary>
		public string ReferencedVariableName { get; set; }
		public string ValueState { get; set; }
		public bool ValueSet { get; set; }
		public bool Required { get; set; }
		public bool Sensitive { get; set; }
		public string DefaultValue { get; set; }
		/// <summary>
		/// When this is null, it falls back to the converted DefaultValue, which itself falls back
		/// to an empty string.
		/// </summary>
		public string DesignDefaultValue { get; set; }
		public string Description { get; set; }
		public string CreatedDate { get; set; }
	}

	public class CBManifestPackage
	{
		public long PackageId { get; set; }
		public string Name { get; set; }
		public int VersionMajor { get; set; }
		public int VersionMinor { get; set; }
		public int VersionBuild { get; set; }
		public string VersionComments { get; set; }
		public string VersionGuid { get; set; }
		public string PackageGuid { get; set; }
		/// <summary>
		/// Passed to the package constructor as 1 for true and 0 for false.
		/// </summary>
		public bool EntryPoint { get; set; }
		public int ValidationStatus { get; set; }
		public string Description { get; set; }
		public string CreatedTime { get; set; }
		public string LastValidationTime { get; set; }
		public List<CBManifestConnection> Connections { get; set; }
		public List<CBManifestParameter> Parameters { get; set; }
		public List<CBManifestReference> References { get; set; }
		public CBManifestPackageContents Contents { get; set; }
	}

	public class CBManifestReference
	{
		public long ReferenceId { get; set; }
		/// <summary>
		/// This may be "Folder/Env" or just "Env". It is split at the last slash, so "A/B/Prod"
		/// gives folder "A/B" and environment "Prod".
		/// </summary>
		public string EnvironmentName { get; set; }
		/// <summary>
		/// When this is non-empty, it overrides the folder part of EnvironmentName. When both are
		/// absent, the referencing folder is used.
		/// </summary>
		public string EnvironmentFolderName { get; set; }
		public string Scope { get; set; }
		public string ReferenceType { get; set; }
		/// <summary>
		/// When this is true, the importer skips the environment lookup and sets the environment
		/// and folder ids to -1.
		/// </summary>
		public bool Broken { get; set; }
		public List<CBManifestReferenceMapping> Mappings { get; set; }
	}

	public class CBManifestReferenceMapping
	{
		public string Name { get; set; }
		/// <summary>
		/// This holds text such as "Timeout--&gt;EnvTimeout", which is split at the first "--&gt;".
		/// </summary>
		public string ParameterToEnvironmentVariableName { get; set; }
		// Machine-readable pair; ParameterToEnvironmentVariableName ("param-->variable")
		// is the fallback when these are empty.
		public string ParameterName { get; set; }
		public string EnvironmentVariableName { get; set; }
		public bool? Sensitive { get; set; }
	}

	// Recursively-projected package contents; unknown members are ignored on import.
	public class CBManifestPackageContents
	{
		/// <summary>
		/// When this has no Category after import, it gets the category "Package".
		/// </summary>
		public CBManifestContentItem PackageProperties { get; set; }
		public List<CBManifestContentItem> ConnectionManagers { get; set; }
		public List<CBManifestContentItem> LogProviders { get; set; }
		public List<CBManifestContentItem> Variables { get; set; }
		public List<CBManifestContentItem> Parameters { get; set; }
		public List<CBManifestContentItem> PrecedenceConstraints { get; set; }
		public List<CBManifestContentItem> EventHandlers { get; set; }
		public List<CBManifestContentItem> Executables { get; set; }
	}

	/// <summary>
	/// One shape serves both plain items and executables. Read through the item path, any non-null
	/// Executables, Components, Variables, EventHandlers, PrecedenceConstraints or ExecutableType
	/// turns it into an executable, and an empty JSON list counts as non-null.
	/// </summary>
	public class CBManifestContentItem
	{
		public string Name { get; set; }
		/// <summary>
		/// The value "ScriptBody" (case-sensitive) together with a non-null Source makes the
		/// importer build a ProjectItem XML element for the item.
		/// </summary>
		public string Category { get; set; }
		public string Value { get; set; }
		public string NormalizedHash { get; set; }
		public string NormalizedHashNoVersionGuid { get; set; }
		public string ExecutableType { get; set; }
		public List<CBManifestContentItem> Properties { get; set; }
		public List<CBManifestContentItem> Executables { get; set; }
		public List<CBManifestContentItem> Variables { get; set; }
		public List<CBManifestContentItem> PrecedenceConstraints { get; set; }
		public List<CBManifestContentItem> EventHandlers { get; set; }
		public List<CBManifestContentItem> Components { get; set; }
		// A script task's <sourceCode/> decoded to its source text.
		public string Source { get; set; }
	}
}
