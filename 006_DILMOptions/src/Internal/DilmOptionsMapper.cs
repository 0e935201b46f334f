/*
 * Copies every option between the stored settings object and the DilmOptions snapshot, in both
 * directions. A new option has to be added to both FromSettings and ToSettings, or it will not be
 * loaded or not be saved. FromSettings builds a new snapshot, turns null strings into empty ones
 * and parses the stored text of the two enums and the last-check time. ToSettings overwrites
 * fields on an existing settings instance and turns those values back into text. The parse helpers
 * never throw: blank or unreadable stored text falls back to a fixed value, so bad stored data
 * cannot make loading fail here.
 */
using System;
using System.Globalization;

namespace DILMOptions.Internal
{
    // Converts between the public DilmOptions snapshot and the internal settings class.
    // Enum properties are stored as their string name; strings/bools/ints map directly.
    internal static class DilmOptionsMapper
    {
        /// <summary>
        /// Reads each settings property once, and string values come back empty rather than null.
        /// Numbers such as LogFileRetentionDays and CheckIntervalHours are passed through without
        /// any range check, so a stored zero or negative value reaches the snapshot as it is.
        /// </summary>
        internal static DilmOptions FromSettings(DilmOptionsSettings s)
        {
            return new DilmOptions
            {
                LogDepth = ParseLogDepth(s.LogDepth),
                LogFileRetentionDays = s.LogFileRetentionDays,
                LogToTheCloud = s.LogToTheCloud,
                AdminFolder = s.AdminFolder ?? string.Empty,
                SFMPACFolder = s.SFMPACFolder ?? string.Empty,
                FWPACFolder = s.FWPACFolder ?? string.Empty,
                SCCPACFolder = s.SCCPACFolder ?? string.Empty,
                CATPACFolder = s.CATPACFolder ?? string.Empty,
                ManifestFolder = s.ManifestFolder ?? string.Empty,
                GitExportFolder = s.GitExportFolder ?? string.Empty,
                MarkdownExportFolder = s.MarkdownExportFolder ?? string.Empty,
                PackageVersionDiffFilesPath = s.PackageVersionDiffFilesPath ?? string.Empty,
                IgnoreCaseSensitivityForValues = s.IgnoreCaseSensitivityForValues,
                IgnoreCatalogEnvironmentVariableValues = s.IgnoreCatalogEnvironmentVariableValues,
                IgnoreCatalogBrokenEnvironments = s.IgnoreCatalogBrokenEnvironments,
                IgnoreCatalogProperties = s.IgnoreCatalogProperties,
                IgnoreProjectParameters = s.IgnoreProjectParameters,
                IgnorePackageProperties = s.IgnorePackageProperties,
                IgnorePackageVersion = s.IgnorePackageVersion,
                IgnoreVersionGUID = s.IgnoreVersionGUID,
                IgnorePackageParameters = s.IgnorePackageParameters,
                IgnoreConnections = s.IgnoreConnections,
                IgnoreOverrideValues = s.IgnoreOverrideValues,
                IgnoreSensitiveValuesDoNotMatch = s.IgnoreSensitiveValuesDoNotMatch,
                AutomaticallyExpandDifferencesAfterCompare = s.AutomaticallyExpandDifferencesAfterCompare,
                HideDataType = s.HideDataType,
                DontZipScripts = s.DontZipScripts,
                ComparePackageContents = s.ComparePackageContents,
                PackageContentDepth = ParsePackageContentDepth(s.PackageContentDepth),
                IgnorePackageContentLayout = s.IgnorePackageContentLayout,
                IgnorePackageContentLogProviders = s.IgnorePackageContentLogProviders,
                DontShowFolderDeployConfirmationDialog = s.DontShowFolderDeployConfirmationDialog,
                DontShowProjectDeployConfirmationDialog = s.DontShowProjectDeployConfirmationDialog,
                DontShowProjectOverridesDeployConfirmationDialog = s.DontShowProjectOverridesDeployConfirmationDialog,
                DontShowEnvironmentDeployConfirmationDialog = s.DontShowEnvironmentDeployConfirmationDialog,
                DontShowReferenceDeployConfirmationDialog = s.DontShowReferenceDeployConfirmationDialog,
                DontShowConnectionDeployConfirmationDialog = s.DontShowConnectionDeployConfirmationDialog,
                ClearScriptTargetDirectory = s.ClearScriptTargetDirectory,
                UseSSMSTemplates = s.UseSSMSTemplates,
                UpdateChannel = s.UpdateChannel ?? string.Empty,
                AutoCheckEnabled = s.AutoCheckEnabled,
                CheckIntervalHours = s.CheckIntervalHours,
                LastCheckAt = ParseLastCheck(s.LastCheckAt),
                StoreQueryResults = s.StoreQueryResults,
                ResultsFolderPath = s.ResultsFolderPath ?? string.Empty,
                ResultsBaseFileName = s.ResultsBaseFileName ?? string.Empty,
                SkipFileMask = s.SkipFileMask ?? string.Empty
            };
        }

        /// <summary>
        /// Only assigns fields on the instance it is given and does not call Save. Nothing is
        /// persisted until Save is called on that instance. Null strings are stored as empty, which
        /// matches what FromSettings produces, so a round trip leaves them unchanged.
        /// </summary>
        internal static void ToSettings(DilmOptions o, DilmOptionsSettings s)
        {
            // Enums are stored by name through ToString, and ParseLogDepth reads that name back.
            // If an enum value has no defined name, ToString writes its number instead, and
            // Enum.TryParse also accepts that form.
            s.LogDepth = o.LogDepth.ToString();
            s.LogFileRetentionDays = o.LogFileRetentionDays;
            s.LogToTheCloud = o.LogToTheCloud;
            s.AdminFolder = o.AdminFolder ?? string.Empty;
            s.SFMPACFolder = o.SFMPACFolder ?? string.Empty;
            s.FWPACFolder = o.FWPACFolder ?? string.Empty;
            s.SCCPACFolder = o.SCCPACFolder ?? string.Empty;
            s.CATPACFolder = o.CATPACFolder ?? string.Empty;
            s.ManifestFolder = o.ManifestFolder ?? string.Empty;
            s.GitExportFolder = o.GitExportFolder ?? string.Empty;
            s.MarkdownExportFolder = o.MarkdownExportFolder ?? string.Empty;
            s.PackageVersionDiffFilesPath = o.PackageVersionDiffFilesPath ?? string.Empty;
            s.IgnoreCaseSensitivityForValues = o.IgnoreCaseSensitivityForValues;
            s.IgnoreCatalogEnvironmentVariableValues = o.IgnoreCatalogEnvironmentVariableValues;
            s.IgnoreCatalogBrokenEnvironments = o.IgnoreCatalogBrokenEnvironments;
            s.IgnoreCatalogProperties = o.IgnoreCatalogProperties;
            s.IgnoreProjectParameters = o.IgnoreProjectParameters;
            s.IgnorePackageProperties = o.IgnorePackageProperties;
            s.IgnorePackageVersion = o.IgnorePackageVersion;
            s.IgnoreVersionGUID = o.IgnoreVersionGUID;
            s.IgnorePackageParameters = o.IgnorePackageParameters;
            s.IgnoreConnections = o.IgnoreConnections;
            s.IgnoreOverrideValues = o.IgnoreOverrideValues;
            s.IgnoreSensitiveValuesDoNotMatch = o.IgnoreSensitiveValuesDoNotMatch;
            s.AutomaticallyExpandDifferencesAfterCompare = o.AutomaticallyExpandDifferencesAfterCompare;
            s.HideDataType = o.HideDataType;
            s.DontZipScripts = o.DontZipScripts;
            s.ComparePackageContents = o.ComparePackageContents;
            s.PackageContentDepth = o.PackageContentDepth.ToString();
            s.IgnorePackageContentLayout = o.IgnorePackageContentLayout;
            s.IgnorePackageContentLogProviders = o.IgnorePackageContentLogProviders;
            s.DontShowFolderDeployConfirmationDialog = o.DontShowFolderDeployConfirmationDialog;
            s.DontShowProjectDeployConfirmationDialog = o.DontShowProjectDeployConfirmationDialog;
            s.DontShowProjectOverridesDeployConfirmationDialog = o.DontShowProjectOverridesDeployConfirmationDialog;
            s.DontShowEnvironmentDeployConfirmationDialog = o.DontShowEnvironmentDeployConfirmationDialog;
            s.DontShowReferenceDeployConfirmationDialog = o.DontShowReferenceDeployConfirmationDialog;
            s.DontShowConnectionDeployConfirmationDialog = o.DontShowConnectionDeployConfirmationDialog;
            s.ClearScriptTargetDirectory = o.ClearScriptTargetDirectory;
            s.UseSSMSTemplates = o.UseSSMSTemplates;
            s.UpdateChannel = o.UpdateChannel ?? string.Empty;
            s.AutoCheckEnabled = o.AutoCheckEnabled;
            s.CheckIntervalHours = o.CheckIntervalHours;
            // The round-trip "o" pattern keeps the offset and fractional seconds. A null time
            // becomes empty text, which ParseLastCheck turns back into null, so the "no check yet"
            // state survives a save and reload.
            s.LastCheckAt = o.LastCheckAt.HasValue ? o.LastCheckAt.Value.ToString("o", CultureInfo.InvariantCulture) : string.Empty;
            s.StoreQueryResults = o.StoreQueryResults;
            s.ResultsFolderPath = o.ResultsFolderPath ?? string.Empty;
            s.ResultsBaseFileName = o.ResultsBaseFileName ?? string.Empty;
            s.SkipFileMask = o.SkipFileMask ?? string.Empty;
        }

        /// <summary>
        /// Blank text skips parsing. Otherwise the name is matched ignoring case, so "lIGHT" gives
        /// Light. An unrecognized name also falls back to Light, which is the setting's declared
        /// default. A numeric string such as "2" is accepted by Enum.TryParse and returns that
        /// value even if no member is defined for it.
        /// </summary>
        private static DilmLogDepth ParseLogDepth(string value)
        {
            DilmLogDepth parsed;
            return !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value, ignoreCase: true, out parsed) ? parsed : DilmLogDepth.Light;
        }

        /// <summary>
        /// Follows the same rules as ParseLogDepth. Blank or unrecognized text gives
        /// IncludeScriptBodies, which matches the DefaultSettingValue on the settings property.
        /// Keep the two in step, so that a bad value and a fresh install load the same way.
        /// </summary>
        private static DilmPackageContentDepth ParsePackageContentDepth(string value)
        {
            DilmPackageContentDepth parsed;
            return !string.IsNullOrWhiteSpace(value) && Enum.TryParse(value, ignoreCase: true, out parsed) ? parsed : DilmPackageContentDepth.IncludeScriptBodies;
        }

        /// <summary>
        /// Returns null both for blank text and for text that fails to parse, so a corrupt stored
        /// value is treated the same as no check at all.
        /// </summary>
        private static DateTimeOffset? ParseLastCheck(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            DateTimeOffset parsed;
            // Parses with the invariant culture, the same culture ToSettings uses to format the
            // value, so the result does not depend on the user's regional settings.
            return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed : (DateTimeOffset?)null;
        }
    }
}
