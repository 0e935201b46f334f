using System;

namespace DILMOptions
{
    /// <summary>Logging verbosity for diagnostic output.</summary>
    public enum DilmLogDepth
    {
        Light,
        Medium,
        Heavy,
        Extreme,
    }

    /// <summary>How much package content to capture for compare.</summary>
    public enum DilmPackageContentDepth
    {
        /// <summary>
        /// Declaration order fixes the numeric values 0 to 3, which the compare section uses
        /// directly as combo-box indexes, so reordering or inserting here shifts which depth each
        /// combo entry maps to.
        /// </summary>
        Identity,
        TopProperties,
        AllProperties,
        IncludeScriptBodies,
    }

    /// <summary>Sections of the options dialog that callers can include or exclude.</summary>
    [Flags]
    public enum DilmOptionsSections
    {
        None = 0,
        Logging = 1 << 0,
        AdminFolder = 1 << 1,
        ScriptLocations = 1 << 2,
        ExportLocations = 1 << 3,
        CompareOptions = 1 << 4,
        ConfirmationDialogs = 1 << 5,
        ScriptingOptions = 1 << 6,
        UpdateSettings = 1 << 7,
        Results = 1 << 8,
    }

    /// <summary>Arrangement of the options dialog's sections.</summary>
    public enum OptionsLayout
    {
        Auto,
        SingleColumn,
        TwoColumn,
    }

    /// <summary>Individual path fields that hosts can opt into
    /// alongside <see cref="DilmOptionsSections.ScriptLocations"/>.</summary>
    [Flags]
    public enum ScriptLocationFields
    {
        None = 0,
        SFMPAC = 1 << 0,
        FWPAC = 1 << 1,
        SCCPAC = 1 << 2,
        CATPAC = 1 << 3,
        Manifest = 1 << 4,
        /// <summary>
        /// Bit 5 is not used by any field; GitExport starts at 1 &lt;&lt; 6.
        /// </summary>
        GitExport = 1 << 6,
        MarkdownExport = 1 << 7,
        VersionDiffs = 1 << 8,
        AdminFolder = 1 << 9,
    }
}
