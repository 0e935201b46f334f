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

    /// <summary>Arrangement of the options dialog's sections.</summary>
    public enum OptionsLayout
    {
        Auto,
        SingleColumn,
        TwoColumn,
    }
}
