/*
 * Describes which parts of the shared options window a tool sees. The two flag enums pick sections
 * and directory fields by bit, a config object carries those masks with title, layout and display
 * switches, and three factory methods return ready presets. The form asks HasSection for each
 * candidate section and uses SectionOrder to arrange the ones that pass.
 */
using System;
using System.Drawing;

namespace DILMOptions
{
    /// <summary>
    /// Selects which sections a tool's options window shows.
    /// </summary>
    [Flags]
    public enum DilmOptionsSections
    {
        /// <summary>
        /// None has no bits, so Has(None) is true for any mask; the form still skips it because
        /// CreateSection has no case for it and returns null.
        /// </summary>
        None = 0,
        Logging = 1 << 0,
        AdminFolder = 1 << 1,
        ScriptLocations = 1 << 2,
        ExportLocations = 1 << 3,
        CompareOptions = 1 << 4,
        ConfirmationDialogs = 1 << 5,
        ScriptingOptions = 1 << 6,
        UpdateSettings = 1 << 7,
        Results = 1 << 8
    }

    /// <summary>
    /// Which directory fields the script locations section shows.
    /// </summary>
    [Flags]
    public enum ScriptLocationFields
    {
        /// <summary>
        /// These bits are separate from DilmOptionsSections: AdminFolder here is 256, while the
        /// section flag of the same name is 2.
        /// </summary>
        None = 0,
        SFMPAC = 1 << 0,
        FWPAC = 1 << 1,
        SCCPAC = 1 << 2,
        CATPAC = 1 << 3,
        Manifest = 1 << 4,
        GitExport = 1 << 5,
        MarkdownExport = 1 << 6,
        VersionDiffs = 1 << 7,
        AdminFolder = 1 << 8
    }

    public sealed class DilmOptionsConfig
    {
        public string WindowTitle { get; set; } = "Options";
        /// <summary>
        /// Default mask is 1 | 2 = 3, so a plain config shows Logging and AdminFolder.
        /// </summary>
        public DilmOptionsSections Sections { get; set; } = DilmOptionsSections.Logging | DilmOptionsSections.AdminFolder;

        /// <summary>A tool's preferred top-to-bottom arrangement. Sections not named here keep the canonical order.</summary>
        public DilmOptionsSections[] SectionOrder { get; set; }

        /// <summary>Which directory fields the script-bearing sections show.</summary>
        public ScriptLocationFields ScriptLocationFields { get; set; }

        public OptionsLayout Layout { get; set; }
        public Icon Icon { get; set; }
        public bool ShowLogToCloud { get; set; }
        /// <summary>
        /// The form passes this value only to the export locations section.
        /// </summary>
        public bool ShowVersionDiffsExport { get; set; } = true;
        public bool ShowPackageContentCompare { get; set; }
        public UpdateSettingsContext UpdateContext { get; set; }

        /// <summary>
        /// All bits of the argument must be set. With Sections = 3, Has(ScriptLocations = 4) gives
        /// 3 &amp; 4 = 0, which is not 4, so false. A combined argument such as Logging | Results
        /// is true only when both bits are ticked.
        /// </summary>
        private bool Has(DilmOptionsSections section)
        {
            return (Sections & section) == section;
        }

        public static DilmOptionsConfig ForDeploymentUtility()
        {
            // SectionOrder names all three ticked sections, so the canonical fallback adds
            // nothing. The admin folder appears as a script-location field rather than as its own
            // section.
            return new DilmOptionsConfig
            {
                WindowTitle = "DILM Deployment Utility Options",
                Sections = DilmOptionsSections.Logging | DilmOptionsSections.ScriptLocations | DilmOptionsSections.Results,
                SectionOrder = new[]
                {
                    DilmOptionsSections.Logging,
                    DilmOptionsSections.Results,
                    DilmOptionsSections.ScriptLocations
                },
                ScriptLocationFields = ScriptLocationFields.AdminFolder,
                Layout = OptionsLayout.SingleColumn,
                ShowLogToCloud = false
            };
        }

        public static DilmOptionsConfig ForFrameworkManager(UpdateSettingsContext updateContext = null)
        {
            // A null argument is replaced with a new context, so this preset always gives the
            // update section a non-null context that is enabled, offers an empty channel list and
            // reads "Never".
            return new DilmOptionsConfig
            {
                WindowTitle = "SSIS Framework Manager Options",
                Sections = DilmOptionsSections.Logging | DilmOptionsSections.ScriptLocations | DilmOptionsSections.UpdateSettings,
                SectionOrder = new[]
                {
                    DilmOptionsSections.ScriptLocations,
                    DilmOptionsSections.Logging,
                    DilmOptionsSections.UpdateSettings
                },
                ScriptLocationFields = ScriptLocationFields.SFMPAC
                    | ScriptLocationFields.FWPAC
                    | ScriptLocationFields.Manifest
                    | ScriptLocationFields.AdminFolder,
                Layout = OptionsLayout.SingleColumn,
                UpdateContext = updateContext ?? new UpdateSettingsContext()
            };
        }

        public static DilmOptionsConfig ForCatalogCompare()
        {
            // This is the only preset that uses TwoColumn and turns on the package content compare
            // controls. Its order lists all five ticked sections.
            return new DilmOptionsConfig
            {
                WindowTitle = "SSIS Catalog Compare Options",
                Sections = DilmOptionsSections.Logging
                    | DilmOptionsSections.ScriptLocations
                    | DilmOptionsSections.CompareOptions
                    | DilmOptionsSections.ConfirmationDialogs
                    | DilmOptionsSections.ScriptingOptions,
                SectionOrder = new[]
                {
                    DilmOptionsSections.CompareOptions,
                    DilmOptionsSections.Logging,
                    DilmOptionsSections.ConfirmationDialogs,
                    DilmOptionsSections.ScriptingOptions,
                    DilmOptionsSections.ScriptLocations
                },
                ScriptLocationFields = ScriptLocationFields.SCCPAC
                    | ScriptLocationFields.CATPAC
                    | ScriptLocationFields.Manifest
                    | ScriptLocationFields.GitExport
                    | ScriptLocationFields.MarkdownExport
                    | ScriptLocationFields.VersionDiffs
                    | ScriptLocationFields.AdminFolder,
                Layout = OptionsLayout.TwoColumn,
                ShowLogToCloud = false,
                ShowPackageContentCompare = true
            };
        }

        internal bool UseTwoColumns()
        {
            // SingleColumn and TwoColumn decide directly. Any other Layout value, including an
            // unset one, gives two columns only when CompareOptions is ticked.
            switch (Layout)
            {
                case OptionsLayout.SingleColumn:
                    return false;
                case OptionsLayout.TwoColumn:
                    return true;
                default:
                    return Has(DilmOptionsSections.CompareOptions);
            }
        }

        internal bool HasSection(DilmOptionsSections section)
        {
            // Lets the form query the mask while Has itself stays private.
            return Has(section);
        }
    }
}
