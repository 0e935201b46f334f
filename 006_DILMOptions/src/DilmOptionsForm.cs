/*
 * Implements the options dialog as a WinForms form that edits a private clone of the caller's
 * options. The constructor builds one tab per ticked section, then pushes the clone's values into
 * every section control. OK and Save first pull the values back with ApplyAll; Load swaps in an
 * object read from disk and refreshes the controls. The dialog's size is computed from the tallest
 * section and the measured tab borders, both when it is built and again on load. Cancel only
 * closes the dialog, so the caller's own object is never touched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using DILMOptions.Internal;

namespace DILMOptions
{
    /// <summary>
    /// The shared options window. It shows only the sections a tool ticks, one tab per section,
    /// and adds OK, Save, Load, and Cancel along the bottom. Save and Load use the same format
    /// <see cref="DilmOptionsStore"/> reads and writes.
    /// The caller owns the window's lifetime: it is constructed with the options to edit and
    /// reads <see cref="Options"/> after it closes with OK.
    /// </summary>
    public sealed class DilmOptionsForm : Form
    {
        private const int Outer = 12;
        private const int SectionGap = 8;
        private const int ButtonW = 80;
        private const int ButtonH = 26;
        private const int ButtonGap = 8;
        /// <summary>
        /// Never null after the constructor, because a missing config is replaced with the
        /// defaults.
        /// </summary>
        private readonly DilmOptionsConfig _config;
        private readonly List<IOptionsSection> _sections = new List<IOptionsSection>();
        private readonly List<Button> _buttons = new List<Button>();
        /// <summary>
        /// The clone being edited. Save also applies on-screen values to it, and Load replaces it
        /// with a new object.
        /// </summary>
        private DilmOptions _working;
        private TabControl _tabs;
        private const int ContentWidth = 450;
        private const int PagePad = 8;
        /// <summary>
        /// Height of the tallest section control, set while building tabs and read by SizeToFit.
        /// </summary>
        private int _maxContentH;

        /// <summary>The edited copy. Only meaningful once the window was closed with OK.</summary>
        public DilmOptions Options { get { return _working; } }

        public DilmOptionsForm(DilmOptions options, DilmOptionsConfig config)
        {
            _config = config ?? new DilmOptionsConfig();
            // Editing a clone means Cancel needs no undo; a null argument starts from the class
            // defaults.
            _working = (options ?? new DilmOptions()).Clone();

            // BuildUi must run first, because LoadAll only reaches the sections that BuildUi added
            // to _sections.
            BuildUi();
            LoadAll();
        }

        // ---------------------------------------------------------------- layout

        private static readonly DilmOptionsSections[] CanonicalOrder = new[]
        {
            DilmOptionsSections.Logging,
            DilmOptionsSections.ScriptLocations,
            DilmOptionsSections.ExportLocations,
            DilmOptionsSections.CompareOptions,
            DilmOptionsSections.ConfirmationDialogs,
            DilmOptionsSections.ScriptingOptions,
            DilmOptionsSections.Results,
            DilmOptionsSections.UpdateSettings,
            DilmOptionsSections.AdminFolder
        };

        private void BuildUi()
        {
            // Suspend layout while the controls are added; resume once at the end.
            SuspendLayout();

            // Falls back because the config's title property can be set to null.
            Text = _config.WindowTitle ?? "Options";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            if (_config.Icon != null)
                Icon = _config.Icon;

            // Multiline lets tab headers wrap into rows, so the header height depends on the
            // number of tabs and has to be measured.
            _tabs = new TabControl
            {
                Location = new Point(Outer, Outer),
                Multiline = true
            };

            // Track the tallest tab page's content so the window can size to it.
            _maxContentH = 0;
            foreach (DilmOptionsSections section in OrderedSections())
            {
                OptionsSectionBase ui = CreateSection(section, ContentWidth);
                // Sections without a case in CreateSection, such as None or a combined flag value,
                // produce no tab.
                if (ui == null)
                    continue;

                TabPage page = new TabPage(ui.Title) { UseVisualStyleBackColor = true };
                ui.Location = new Point(PagePad, PagePad);
                page.Controls.Add(ui);
                _tabs.TabPages.Add(page);
                _sections.Add(ui);
                if (ui.Height > _maxContentH)
                    _maxContentH = ui.Height;
            }

            Controls.Add(_tabs);
            AddButtons();
            // Size the window from the content (tab header plus the tallest page).
            SizeToFit();

            ResumeLayout(true);
        }

        /// <summary>
        /// Size the tab strip and the dialog to the measured tab borders plus the tallest page.
        /// Runs again on OnLoad.
        /// </summary>
        private void SizeToFit()
        {
            if (_tabs == null)
                return;
            // With ContentWidth 450 and PagePad 8, pageW = 466. If the tallest section is 300,
            // pageH = 316. The oversized first guess (506 x 396) gives DisplayRectangle real
            // values to subtract.
            int pageW = ContentWidth + PagePad * 2;
            int pageH = _maxContentH + PagePad * 2;
            _tabs.Size = new Size(pageW + 40, pageH + 80);

            // The border is whatever the control takes around its display area; for example, a
            // 498-wide display area in a 506-wide control leaves 8, giving a final width of 474.
            int borderW = _tabs.Width - _tabs.DisplayRectangle.Width;
            _tabs.Width = pageW + borderW;

            int headerH = _tabs.Height - _tabs.DisplayRectangle.Height;
            _tabs.Height = pageH + headerH;

            // With a 474-wide tab control, totalWidth = 12 + 474 + 12 = 498.
            int totalWidth = Outer + _tabs.Width + Outer;
            int buttonTop = Outer + _tabs.Height + SectionGap;
            PositionButtons(totalWidth, buttonTop);
            ClientSize = new Size(totalWidth, buttonTop + ButtonH + Outer);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Repeats the fit once the form is loading, so the header and border measurements are
            // taken again at that point.
            SizeToFit();
        }

        private OptionsSectionBase CreateSection(DilmOptionsSections section, int width)
        {
            // Each section gets the same content width; the config switches decide which optional
            // controls a section includes.
            switch (section)
            {
                case DilmOptionsSections.Logging:
                    return new LoggingSection(width, _config.ShowLogToCloud);

                case DilmOptionsSections.AdminFolder:
                    return new AdminFolderSection(width);

                case DilmOptionsSections.ScriptLocations:
                    return new ScriptLocationsSection(width, _config.ScriptLocationFields);

                case DilmOptionsSections.ExportLocations:
                    return new ExportLocationsSection(width, _config.ShowVersionDiffsExport);

                case DilmOptionsSections.CompareOptions:
                    return new CompareOptionsSection(width, _config.ShowPackageContentCompare);

                case DilmOptionsSections.ConfirmationDialogs:
                    return new ConfirmationDialogsSection(width);

                case DilmOptionsSections.ScriptingOptions:
                    return new ScriptingOptionsSection(width);

                case DilmOptionsSections.UpdateSettings:
                    return new UpdateSettingsSection(width, _config.UpdateContext);

                case DilmOptionsSections.Results:
                    return new ResultsSection(width);

                default:
                    return null;
            }
        }

        /// <summary>Apply the tool's preferred order first, then fall back to the canonical one.</summary>
        private List<DilmOptionsSections> OrderedSections()
        {
            // For example, an order of [CompareOptions, Logging] with ScriptLocations also ticked
            // gives CompareOptions, Logging, ScriptLocations.
            List<DilmOptionsSections> ordered = new List<DilmOptionsSections>();

            if (_config.SectionOrder != null)
            {
                // Entries that are not ticked are skipped, and duplicates are dropped, so listing
                // a section twice makes only one tab.
                foreach (DilmOptionsSections section in _config.SectionOrder)
                    if (_config.HasSection(section) && !ordered.Contains(section))
                        ordered.Add(section);
            }

            // Adds any ticked sections that SectionOrder left out, in canonical order; with a null
            // SectionOrder, this alone decides the order.
            foreach (DilmOptionsSections section in CanonicalOrder)
                if (_config.HasSection(section) && !ordered.Contains(section))
                    ordered.Add(section);

            return ordered;
        }

        // ---------------------------------------------------------------- buttons

        private void AddButtons()
        {
            Button ok = MakeButton("OK");
            Button save = MakeButton("Save");
            Button load = MakeButton("Load");
            Button cancel = MakeButton("Cancel");

            // Applying before closing is what puts the on-screen values into Options; Cancel skips
            // that step.
            ok.Click += delegate
            {
                ApplyAll();
                DialogResult = DialogResult.OK;
                Close();
            };
            cancel.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
            save.Click += delegate { OnSaveToFile(); };
            load.Click += delegate { OnLoadFromFile(); };

            // Enter clicks OK and Escape clicks Cancel.
            AcceptButton = ok;
            CancelButton = cancel;

            // List order is left-to-right order: OK, Save, Load, Cancel.
            _buttons.AddRange(new[] { ok, save, load, cancel });
            foreach (Button button in _buttons)
                Controls.Add(button);
        }

        private void PositionButtons(int totalWidth, int top)
        {
            // Four buttons take 4 × 80 + 3 × 8 = 344 pixels. With totalWidth 498, x = 498 - 12 -
            // 344 = 142, so the row ends at the right margin.
            int rowWidth = _buttons.Count * ButtonW + (_buttons.Count - 1) * ButtonGap;
            int x = totalWidth - Outer - rowWidth;
            for (int i = 0; i < _buttons.Count; i++)
            {
                _buttons[i].Left = x + i * (ButtonW + ButtonGap);
                _buttons[i].Top = top;
            }
        }

        private Button MakeButton(string text)
        {
            return new Button { Text = text, Size = new Size(ButtonW, ButtonH) };
        }

        private void OnSaveToFile()
        {
            // Applies first so the file holds what is on screen; those values also stay in the
            // working copy even if the dialog is later cancelled.
            ApplyAll();

            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Save Options";
                dialog.Filter = "Options files (*.json)|*.json|All files (*.*)|*.*";
                dialog.DefaultExt = "json";
                dialog.FileName = "options.json";

                // Only an existing admin folder is used as the starting directory; otherwise the
                // dialog keeps its own default.
                string folder = _working.AdminFolder;
                if (!string.IsNullOrWhiteSpace(folder) && System.IO.Directory.Exists(folder))
                    dialog.InitialDirectory = folder;

                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    DilmOptionsStore.SaveToFile(dialog.FileName, _working);
                }
                catch (Exception ex)
                {
                    // A failed write only shows a warning; the window stays open with its edits
                    // intact.
                    MessageBox.Show(this, "Could not save options:\r\n" + ex.Message, "Save Options",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void OnLoadFromFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Load Options";
                dialog.Filter = "Options files (*.json)|*.json|All files (*.*)|*.*";
                dialog.CheckFileExists = true;

                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                DilmOptions loaded;
                // TryLoadFromFile reports any read or parse exception as false, and on that path
                // the working copy is left unchanged.
                if (!DilmOptionsStore.TryLoadFromFile(dialog.FileName, out loaded))
                {
                    MessageBox.Show(this, "Could not read a valid options file.", "Load Options",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The loaded object replaces the working copy, and LoadAll then overwrites every
                // control, discarding edits that were never applied.
                _working = loaded;
                LoadAll();
            }
        }

        // ---------------------------------------------------------------- binding

        private void LoadAll()
        {
            // Runs in the same tab order that ApplyAll uses, over the same list of sections.
            foreach (IOptionsSection section in _sections)
                section.LoadFrom(_working);
        }

        private void ApplyAll()
        {
            foreach (IOptionsSection section in _sections)
                section.ApplyTo(_working);
        }
    }
}
