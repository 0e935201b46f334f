/*
 * Declares every persisted option as a user-scoped property on ApplicationSettingsBase. Each
 * property reads and writes the base indexer under a key equal to its own name. The constructor
 * binds the whole property set to one storage provider, created from the folder name passed in.
 * Each DefaultSettingValue string becomes that property's default value, converted to the
 * property's type. The two enum options and the last-check time are kept as strings, so their
 * conversion to and from typed values happens in DilmOptionsMapper.
 */
using System.Configuration;
using DILMLocalAppDataSettingsProvider;

namespace DILMOptions.Internal
{
    // User-scoped settings persisted through the local-app-data settings provider,
    // which is created for the given application folder name.
    internal sealed class DilmOptionsSettings : ApplicationSettingsBase
    {
        internal DilmOptionsSettings(string appFolderName)
        {
            // The provider is initialized before it is registered and assigned, so it is ready
            // before any property value is loaded through it.
            var provider = new LocalAppDataSettingsProvider(appFolderName);
            provider.Initialize(null, null);
            // Adding the provider to Providers does not redirect anything on its own.
            // ApplicationSettingsBase binds each SettingsProperty to its default local-file
            // provider. Without the reassignment loop, values would load and save through that
            // default provider.
            Providers.Add(provider);
            foreach (SettingsProperty property in Properties)
                property.Provider = provider;
        }

        // Logging
        [UserScopedSetting, DefaultSettingValue("Light")]
        public string LogDepth { get { return (string)this["LogDepth"]; } set { this["LogDepth"] = value; } }

        /// <summary>
        /// The default of 90 is one of LoggingSection's preset retention choices, so a fresh
        /// install selects a preset rather than an appended custom entry.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("90")]
        public int LogFileRetentionDays { get { return (int)this["LogFileRetentionDays"]; } set { this["LogFileRetentionDays"] = value; } }

        /// <summary>
        /// LoggingSection can hide the cloud checkbox; when it is hidden, ApplyTo does not touch
        /// this value and it keeps whatever was loaded.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool LogToTheCloud { get { return (bool)this["LogToTheCloud"]; } set { this["LogToTheCloud"] = value; } }

        // Folders
        [UserScopedSetting, DefaultSettingValue("")]
        public string AdminFolder { get { return (string)this["AdminFolder"]; } set { this["AdminFolder"] = value; } }

        /// <summary>
        /// Each indexer key must match its property name exactly. ApplicationSettingsBase builds
        /// its Properties collection from property names, and a key that does not match throws
        /// SettingsPropertyNotFoundException when it is accessed.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string SFMPACFolder { get { return (string)this["SFMPACFolder"]; } set { this["SFMPACFolder"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string FWPACFolder { get { return (string)this["FWPACFolder"]; } set { this["FWPACFolder"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SCCPACFolder { get { return (string)this["SCCPACFolder"]; } set { this["SCCPACFolder"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string CATPACFolder { get { return (string)this["CATPACFolder"]; } set { this["CATPACFolder"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ManifestFolder { get { return (string)this["ManifestFolder"]; } set { this["ManifestFolder"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string GitExportFolder { get { return (string)this["GitExportFolder"]; } set { this["GitExportFolder"] = value; } }

        // Export Markdown
        [UserScopedSetting, DefaultSettingValue("")]
        public string MarkdownExportFolder { get { return (string)this["MarkdownExportFolder"]; } set { this["MarkdownExportFolder"] = value; } }

        // Text Output
        [UserScopedSetting, DefaultSettingValue("")]
        public string PackageVersionDiffFilesPath { get { return (string)this["PackageVersionDiffFilesPath"]; } set { this["PackageVersionDiffFilesPath"] = value; } }

        // Comparison
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IgnoreCaseSensitivityForValues { get { return (bool)this["IgnoreCaseSensitivityForValues"]; } set { this["IgnoreCaseSensitivityForValues"] = value; } }

        /// <summary>
        /// Four comparison flags default to True: catalog properties, package properties, version
        /// GUID and sensitive-value mismatch. Every other flag in this group defaults to False.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IgnoreCatalogEnvironmentVariableValues { get { return (bool)this["IgnoreCatalogEnvironmentVariableValues"]; } set { this["IgnoreCatalogEnvironmentVariableValues"] = value; } }

        /// <summary>
        /// Boolean default text is converted by the property type's converter, so it must be a
        /// valid literal such as "True" or "False".
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IgnoreCatalogBrokenEnvironments { get { return (bool)this["IgnoreCatalogBrokenEnvironments"]; } set { this["IgnoreCatalogBrokenEnvironments"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IgnoreCatalogProperties { get { return (bool)this["IgnoreCatalogProperties"]; } set { this["IgnoreCatalogProperties"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IgnoreProjectParameters { get { return (bool)this["IgnoreProjectParameters"]; } set { this["IgnoreProjectParameters"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IgnorePackageProperties { get { return (bool)this["IgnorePackageProperties"]; } set { this["IgnorePackageProperties"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IgnorePackageVersion { get { return (bool)this["IgnorePackageVersion"]; } set { this["IgnorePackageVersion"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IgnoreVersionGUID { get { return (bool)this["IgnoreVersionGUID"]; } set { this["IgnoreVersionGUID"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IgnorePackageParameters { get { return (bool)this["IgnorePackageParameters"]; } set { this["IgnorePackageParameters"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IgnoreConnections { get { return (bool)this["IgnoreConnections"]; } set { this["IgnoreConnections"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IgnoreOverrideValues { get { return (bool)this["IgnoreOverrideValues"]; } set { this["IgnoreOverrideValues"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IgnoreSensitiveValuesDoNotMatch { get { return (bool)this["IgnoreSensitiveValuesDoNotMatch"]; } set { this["IgnoreSensitiveValuesDoNotMatch"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutomaticallyExpandDifferencesAfterCompare { get { return (bool)this["AutomaticallyExpandDifferencesAfterCompare"]; } set { this["AutomaticallyExpandDifferencesAfterCompare"] = value; } }

        // Display
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool HideDataType { get { return (bool)this["HideDataType"]; } set { this["HideDataType"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontZipScripts { get { return (bool)this["DontZipScripts"]; } set { this["DontZipScripts"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ComparePackageContents { get { return (bool)this["ComparePackageContents"]; } set { this["ComparePackageContents"] = value; } }

        /// <summary>
        /// Stored as text and parsed by DilmOptionsMapper.ParsePackageContentDepth, which falls
        /// back to the same IncludeScriptBodies. Renaming the enum member means changing this
        /// default string as well.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("IncludeScriptBodies")]
        public string PackageContentDepth { get { return (string)this["PackageContentDepth"]; } set { this["PackageContentDepth"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IgnorePackageContentLayout { get { return (bool)this["IgnorePackageContentLayout"]; } set { this["IgnorePackageContentLayout"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IgnorePackageContentLogProviders { get { return (bool)this["IgnorePackageContentLogProviders"]; } set { this["IgnorePackageContentLogProviders"] = value; } }

        // Deploy
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontShowFolderDeployConfirmationDialog { get { return (bool)this["DontShowFolderDeployConfirmationDialog"]; } set { this["DontShowFolderDeployConfirmationDialog"] = value; } }

        /// <summary>
        /// All six deploy-confirmation flags in this group default to False.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontShowProjectDeployConfirmationDialog { get { return (bool)this["DontShowProjectDeployConfirmationDialog"]; } set { this["DontShowProjectDeployConfirmationDialog"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontShowProjectOverridesDeployConfirmationDialog { get { return (bool)this["DontShowProjectOverridesDeployConfirmationDialog"]; } set { this["DontShowProjectOverridesDeployConfirmationDialog"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontShowEnvironmentDeployConfirmationDialog { get { return (bool)this["DontShowEnvironmentDeployConfirmationDialog"]; } set { this["DontShowEnvironmentDeployConfirmationDialog"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontShowReferenceDeployConfirmationDialog { get { return (bool)this["DontShowReferenceDeployConfirmationDialog"]; } set { this["DontShowReferenceDeployConfirmationDialog"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DontShowConnectionDeployConfirmationDialog { get { return (bool)this["DontShowConnectionDeployConfirmationDialog"]; } set { this["DontShowConnectionDeployConfirmationDialog"] = value; } }

        /// <summary>
        /// Unlike the confirmation flags above it, this flag defaults to True.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ClearScriptTargetDirectory { get { return (bool)this["ClearScriptTargetDirectory"]; } set { this["ClearScriptTargetDirectory"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool UseSSMSTemplates { get { return (bool)this["UseSSMSTemplates"]; } set { this["UseSSMSTemplates"] = value; } }

        // Updater
        [UserScopedSetting, DefaultSettingValue("Stable")]
        public string UpdateChannel { get { return (string)this["UpdateChannel"]; } set { this["UpdateChannel"] = value; } }

        /// <summary>
        /// UpdateChannel above defaults to "Stable" but is stored as plain text; the mapper passes
        /// it through and only turns null into empty.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool AutoCheckEnabled { get { return (bool)this["AutoCheckEnabled"]; } set { this["AutoCheckEnabled"] = value; } }

        /// <summary>
        /// Stored as a plain int; neither this class nor the mapper applies a minimum or maximum to
        /// it.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("24")]
        public int CheckIntervalHours { get { return (int)this["CheckIntervalHours"]; } set { this["CheckIntervalHours"] = value; } }

        /// <summary>
        /// Holds the last check time as round-trip "o" text written by DilmOptionsMapper. Text that
        /// does not parse is read back as no value.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string LastCheckAt { get { return (string)this["LastCheckAt"]; } set { this["LastCheckAt"] = value; } }

        // Query results
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool StoreQueryResults { get { return (bool)this["StoreQueryResults"]; } set { this["StoreQueryResults"] = value; } }

        /// <summary>
        /// Like the other path settings, the results folder and base file name are stored as text
        /// exactly as given, with no check at this level.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ResultsFolderPath { get { return (string)this["ResultsFolderPath"]; } set { this["ResultsFolderPath"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ResultsBaseFileName { get { return (string)this["ResultsBaseFileName"]; } set { this["ResultsBaseFileName"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SkipFileMask { get { return (string)this["SkipFileMask"]; } set { this["SkipFileMask"] = value; } }
    }
}
