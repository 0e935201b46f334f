/*
 * Builds the "Compare" options section: a fixed list of ignore and display checkboxes, plus an
 * optional "Package Content Compare" group chosen by a constructor flag. Each checkbox maps
 * one-to-one to a boolean on DilmOptions; LoadFrom copies options into controls and ApplyTo copies
 * them back. When the group is hidden, its fields stay null, and both methods skip it, so those
 * options keep whatever values DilmOptions already had. The depth combo's selected index is the
 * DilmPackageContentDepth ordinal. The group's extra controls are enabled only while "Compare
 * Package Contents" is checked.
 */
using System;
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    /// <summary>Pre-compare ignore flags, plus optional package-content-compare
    /// controls.</summary>
    internal sealed class CompareOptionsSection : OptionsSectionBase
    {
        /// <summary>
        /// Each of these checkboxes is created once in the constructor and is read and written by
        /// LoadFrom and ApplyTo against a single DilmOptions boolean.
        /// </summary>
        private readonly CheckBox _caseSensitivity;
        private readonly CheckBox _envVarValues;
        private readonly CheckBox _brokenEnvironments;
        private readonly CheckBox _catalogProperties;
        private readonly CheckBox _projectParameters;
        private readonly CheckBox _packageProperties;
        private readonly CheckBox _packageVersion;
        private readonly CheckBox _versionGuid;
        private readonly CheckBox _packageParameters;
        private readonly CheckBox _connections;
        private readonly CheckBox _overrideValues;
        private readonly CheckBox _sensitiveMismatches;
        private readonly CheckBox _autoExpand;
        private readonly CheckBox _hideDataType;
        private readonly CheckBox _dontZipScripts;

        // Package content compare
        private readonly CheckBox _comparePackageContents;
        /// <summary>
        /// Holds DepthItems, so index 0 to 3 equals the enum ordinal from Identity to
        /// IncludeScriptBodies; it is null when the group is hidden.
        /// </summary>
        private readonly ComboBox _packageContentDepth;
        private readonly CheckBox _ignoreContentLayout;
        private readonly CheckBox _ignoreContentLogProviders;

        public CompareOptionsSection(int width, bool showPackageContentCompare)
            : base(width, "Compare")
        {
            _caseSensitivity = AddCheckBox("Ignore Case Sensitivity (Values Only)");
            _envVarValues = AddCheckBox("Ignore Catalog Environment Variable Values");
            _brokenEnvironments = AddCheckBox("Ignore Catalog Broken Environments");
            _catalogProperties = AddCheckBox("Ignore Catalog Properties");
            _projectParameters = AddCheckBox("Ignore Project Parameters");
            _packageProperties = AddCheckBox("Ignore Package Properties");
            _packageVersion = AddCheckBox("Ignore Package Version");
            _versionGuid = AddCheckBox("Ignore VersionGUID");
            _packageParameters = AddCheckBox("Ignore Package Parameters");
            _connections = AddCheckBox("Ignore Connections");
            _overrideValues = AddCheckBox("Ignore Override Values");
            _sensitiveMismatches = AddCheckBox("Ignore Sensitive Value Mismatches");
            _autoExpand = AddCheckBox("Automatically Expand Differences After Compare");
            _hideDataType = AddCheckBox("Hide Data Type");
            _dontZipScripts = AddCheckBox("Don't Zip Scripts");

            // Only this branch assigns the four package-content fields, so every later use must
            // first check that _comparePackageContents is not null.
            if (showPackageContentCompare)
            {
                AddSpacer(8);
                AddDescriptionLabel("Package Content Compare");
                _comparePackageContents = AddCheckBox("Compare Package Contents");
                _packageContentDepth = AddComboRow("Compare Depth:", DepthItems, 200);
                _ignoreContentLayout = AddCheckBox("Ignore Layout (designer position/size)");
                _ignoreContentLogProviders = AddCheckBox("Ignore Log Providers");
                // The handler is attached only here, so enabling follows the checkbox only when
                // the group exists.
                _comparePackageContents.CheckedChanged += (s, e) => SyncPackageContentEnabled();
            }

            FinalizeLayout();
        }

        /// <summary>
        /// Sets the depth combo and the two package-content checkboxes to enabled exactly when
        /// "Compare Package Contents" is checked; it does nothing when the group is hidden.
        /// </summary>
        private void SyncPackageContentEnabled()
        {
            if (_comparePackageContents == null) return;
            bool on = _comparePackageContents.Checked;
            _packageContentDepth.Enabled = on;
            _ignoreContentLayout.Enabled = on;
            _ignoreContentLogProviders.Enabled = on;
        }

        public override void LoadFrom(DilmOptions o)
        {
            _caseSensitivity.Checked = o.IgnoreCaseSensitivityForValues;
            _envVarValues.Checked = o.IgnoreCatalogEnvironmentVariableValues;
            _brokenEnvironments.Checked = o.IgnoreCatalogBrokenEnvironments;
            _catalogProperties.Checked = o.IgnoreCatalogProperties;
            _projectParameters.Checked = o.IgnoreProjectParameters;
            _packageProperties.Checked = o.IgnorePackageProperties;
            _packageVersion.Checked = o.IgnorePackageVersion;
            _versionGuid.Checked = o.IgnoreVersionGUID;
            _packageParameters.Checked = o.IgnorePackageParameters;
            _connections.Checked = o.IgnoreConnections;
            _overrideValues.Checked = o.IgnoreOverrideValues;
            _sensitiveMismatches.Checked = o.IgnoreSensitiveValuesDoNotMatch;
            _autoExpand.Checked = o.AutomaticallyExpandDifferencesAfterCompare;
            _hideDataType.Checked = o.HideDataType;
            _dontZipScripts.Checked = o.DontZipScripts;
            if (_comparePackageContents != null)
            {
                _comparePackageContents.Checked = o.ComparePackageContents;
                int idx = (int)o.PackageContentDepth;
                // An enum value outside the list, such as (DilmPackageContentDepth)9 with four
                // items, would make SelectedIndex throw, so it falls back to index 3,
                // IncludeScriptBodies.
                if (idx < 0 || idx >= _packageContentDepth.Items.Count) idx = (int)DilmPackageContentDepth.IncludeScriptBodies;
                _packageContentDepth.SelectedIndex = idx;
                _ignoreContentLayout.Checked = o.IgnorePackageContentLayout;
                _ignoreContentLogProviders.Checked = o.IgnorePackageContentLogProviders;
                // Called directly because setting Checked to the value it already has raises no
                // CheckedChanged, which would leave the enabled state stale.
                SyncPackageContentEnabled();
            }
        }

        public override void ApplyTo(DilmOptions o)
        {
            o.IgnoreCaseSensitivityForValues = _caseSensitivity.Checked;
            o.IgnoreCatalogEnvironmentVariableValues = _envVarValues.Checked;
            o.IgnoreCatalogBrokenEnvironments = _brokenEnvironments.Checked;
            o.IgnoreCatalogProperties = _catalogProperties.Checked;
            o.IgnoreProjectParameters = _projectParameters.Checked;
            o.IgnorePackageProperties = _packageProperties.Checked;
            o.IgnorePackageVersion = _packageVersion.Checked;
            o.IgnoreVersionGUID = _versionGuid.Checked;
            o.IgnorePackageParameters = _packageParameters.Checked;
            o.IgnoreConnections = _connections.Checked;
            o.IgnoreOverrideValues = _overrideValues.Checked;
            o.IgnoreSensitiveValuesDoNotMatch = _sensitiveMismatches.Checked;
            o.AutomaticallyExpandDifferencesAfterCompare = _autoExpand.Checked;
            o.HideDataType = _hideDataType.Checked;
            o.DontZipScripts = _dontZipScripts.Checked;
            if (_comparePackageContents != null)
            {
                o.ComparePackageContents = _comparePackageContents.Checked;
                // SelectedIndex is -1 when nothing is selected; that maps to IncludeScriptBodies,
                // and any other index is cast straight to the enum.
                int idx = _packageContentDepth.SelectedIndex;
                if (idx < 0) idx = (int)DilmPackageContentDepth.IncludeScriptBodies;
                o.PackageContentDepth = (DilmPackageContentDepth)idx;
                o.IgnorePackageContentLayout = _ignoreContentLayout.Checked;
                o.IgnorePackageContentLogProviders = _ignoreContentLogProviders.Checked;
            }
        }

        /// <summary>
        /// Order must match DilmPackageContentDepth's declaration, because both LoadFrom and
        /// ApplyTo convert between index and enum by a plain cast.
        /// </summary>
        private static readonly object[] DepthItems = new object[]
        { "Identity (hash only)", "TopProperties", "AllProperties", "IncludeScriptBodies" };
    }
}
