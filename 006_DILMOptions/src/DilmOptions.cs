/*
 * Holds one tool's settings as a flat object of public auto-properties, so a fresh instance
 * already carries every default and needs no setup call. The options window edits a copy made
 * through Clone and hands that copy back. The JSON file methods in the store serialize this type's
 * public properties directly, so renaming a property changes the key written to saved files.
 */
using System;

namespace DILMOptions
{
    /// <summary>
    /// A tool's settings, shown in the shared options window. Every property declares its own
    /// default, so an options object is always usable.
    /// </summary>
    public sealed class DilmOptions
    {
        /// <summary>Schema version of this object, filled in by the store rather than shown in the window.</summary>
        public int OptionsSchemaVersion { get; set; }

        public DilmLogDepth LogDepth { get; set; }
        /// <summary>
        /// Nothing in this class bounds the value: zero or negative retention is stored exactly as
        /// set.
        /// </summary>
        public int LogFileRetentionDays { get; set; } = 90;
        public bool LogToTheCloud { get; set; }

        public bool IgnoreCaseSensitivityForValues { get; set; }
        public bool IgnoreCatalogEnvironmentVariableValues { get; set; }
        public bool IgnoreCatalogBrokenEnvironments { get; set; }

        public bool IgnoreProjectParameters { get; set; }
        public bool IgnorePackageVersion { get; set; }
        public bool IgnorePackageParameters { get; set; }
        public bool IgnoreConnections { get; set; }
        public bool IgnoreOverrideValues { get; set; }
        /// <summary>
        /// These four start true, so a freshly constructed object differs from one whose bools were
        /// all left at false.
        /// </summary>
        public bool IgnoreCatalogProperties { get; set; } = true;
        public bool IgnorePackageProperties { get; set; } = true;
        public bool IgnoreVersionGUID { get; set; } = true;
        public bool IgnoreSensitiveValuesDoNotMatch { get; set; } = true;

        public bool ComparePackageContents { get; set; } = true;
        public DilmPackageContentDepth PackageContentDepth { get; set; } = DilmPackageContentDepth.IncludeScriptBodies;
        public bool IgnorePackageContentLayout { get; set; } = true;
        public bool IgnorePackageContentLogProviders { get; set; } = true;
        public bool ClearScriptTargetDirectory { get; set; } = true;

        public bool AutomaticallyExpandDifferencesAfterCompare { get; set; }
        public bool HideDataType { get; set; }
        public bool DontZipScripts { get; set; }

        public bool DontShowFolderDeployConfirmationDialog { get; set; }
        public bool DontShowProjectDeployConfirmationDialog { get; set; }
        public bool DontShowProjectOverridesDeployConfirmationDialog { get; set; }
        public bool DontShowEnvironmentDeployConfirmationDialog { get; set; }
        public bool DontShowReferenceDeployConfirmationDialog { get; set; }
        public bool DontShowConnectionDeployConfirmationDialog { get; set; }

        public bool UseSSMSTemplates { get; set; }

        /// <summary>
        /// Folder paths default to empty rather than null; the window's Save button tests
        /// AdminFolder with IsNullOrWhiteSpace and only uses it as the starting directory when that
        /// folder exists.
        /// </summary>
        public string AdminFolder { get; set; } = string.Empty;
        public string SFMPACFolder { get; set; } = string.Empty;
        public string FWPACFolder { get; set; } = string.Empty;
        public string SCCPACFolder { get; set; } = string.Empty;
        public string CATPACFolder { get; set; } = string.Empty;
        public string ManifestFolder { get; set; } = string.Empty;
        public string GitExportFolder { get; set; } = string.Empty;
        public string MarkdownExportFolder { get; set; } = string.Empty;
        public string PackageVersionDiffFilesPath { get; set; } = string.Empty;

        public string UpdateChannel { get; set; } = "Stable";
        public bool AutoCheckEnabled { get; set; } = true;
        /// <summary>
        /// Only a default; no range is checked here, so any int, including zero, is kept as
        /// assigned.
        /// </summary>
        public int CheckIntervalHours { get; set; } = 24;
        public DateTimeOffset? LastCheckAt { get; set; }

        public string ResultsFolderPath { get; set; } = string.Empty;
        public string ResultsBaseFileName { get; set; } = string.Empty;
        public bool StoreQueryResults { get; set; }
        public string SkipFileMask { get; set; } = string.Empty;

        /// <summary>A detached copy, so callers can discard edits by simply keeping the original.</summary>
        public DilmOptions Clone()
        {
            // Each property shown is an int, bool, string or nullable DateTimeOffset, and strings
            // are immutable, so assigning new values on the copy never changes the original.
            return (DilmOptions)MemberwiseClone();
        }
    }
}
