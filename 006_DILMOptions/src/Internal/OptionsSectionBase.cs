using System.Drawing;
using System.Windows.Forms;

namespace DILMOptions.Internal
{
    // Shared layout/helpers for the Options dialog body sections. Each section is a
    // UserControl with a body panel. Rows are laid out at a 30px pitch (30px
    // folder/text/combo rows, 23px checkboxes).
    internal abstract class OptionsSectionBase : UserControl, IOptionsSection
    {
        protected readonly Panel Body;
        private FolderBrowserDialog _folderDialog;
        /// <summary>
        /// Layout cursor: the top of the next row, starting 8px below the body's top edge.
        /// </summary>
        private int _y = 8;

        private const int FieldRowHeight = 30; // folder / text / combo rows
        private const int CheckRowHeight = 23; // checkbox rows
        private const int LabelRowHeight = 18; // adjacent label / description line

        protected OptionsSectionBase(int width, string title)
        {
            Title = title;
            Margin = new Padding(6);

            Body = new Panel
            {
                BorderStyle = BorderStyle.None,
                Location = new Point(0, 0),
                Width = width
            };

            Controls.Add(Body);
            Width = width;
        }

        public abstract void LoadFrom(DilmOptions options);

        public abstract void ApplyTo(DilmOptions options);

        public string Title { get; private set; }

        protected int ContentLeft { get { return 12; } }
        /// <summary>
        /// 16px right margin, against 12px on the left; with a 400px body the content runs from 12
        /// to 384 and is 372 wide.
        /// </summary>
        protected int ContentRight { get { return Body.Width - 16; } }
        protected int ContentWidth { get { return ContentRight - ContentLeft; } }

        // Width of the left label column when rows are built with AddFolderRow /
        // AddTextRow / AddComboRow. Set per section to fit the longest label.
        protected int LabelColumnWidth { get; set; } = 115;

        private FolderBrowserDialog FolderDialog
        {
            // Created on first browse and then shared by every folder row in the section, so each
            // dialog remembers the last path picked.
            get { return _folderDialog ?? (_folderDialog = new FolderBrowserDialog()); }
        }

        // Checkbox spanning the full content width.
        protected CheckBox AddCheckBox(string text)
        {
            var checkBox = new CheckBox
            {
                Text = text,
                Location = new Point(ContentLeft, _y),
                AutoSize = true,
                MaximumSize = new Size(ContentWidth, 0)
            };
            Body.Controls.Add(checkBox);
            _y += CheckRowHeight;
            return checkBox;
        }

        // "Label:" + textbox + "..." folder browse button in the shared label column.
        protected TextBox AddFolderRow(string labelText)
        {
            AddLabelColumn(labelText);

            // Worked example at 400px width with a 115px label column: button at 356, text from
            // 131, text width 356-6-131 = 219.
            int btnWidth = 28;
            int btnRight = ContentRight - btnWidth;
            int textLeft = ContentLeft + LabelColumnWidth + 4;
            int textWidth = btnRight - 6 - textLeft;

            var textBox = new TextBox { Location = new Point(textLeft, _y), Width = textWidth };
            // Placed 1px higher and 25px tall so it lines up with the text box beside it.
            var button = new Button { Text = "...", Location = new Point(btnRight, _y - 1), Size = new Size(btnWidth, 25) };
            // The lambda captures this local, not a shared variable, so each button fills its own
            // box.
            TextBox captured = textBox;
            button.Click += (s, e) => FolderBrowseHelper.Browse(this, captured, FolderDialog);

            Body.Controls.Add(textBox);
            Body.Controls.Add(button);
            _y += FieldRowHeight;
            return textBox;
        }

        // "Label:" + full-width textbox.
        protected TextBox AddTextRow(string labelText)
        {
            AddLabelColumn(labelText);

            int textLeft = ContentLeft + LabelColumnWidth + 4;
            var textBox = new TextBox { Location = new Point(textLeft, _y), Width = ContentRight - textLeft };
            Body.Controls.Add(textBox);
            _y += FieldRowHeight;
            return textBox;
        }

        // "Label:" + dropdown in the shared label column.
        protected ComboBox AddComboRow(string labelText, object[] items, int comboWidth = 150)
        {
            AddLabelColumn(labelText);

            int comboLeft = ContentLeft + LabelColumnWidth + 4;
            var combo = new ComboBox
            {
                Location = new Point(comboLeft, _y),
                Width = comboWidth,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            if (items != null)
                combo.Items.AddRange(items);
            Body.Controls.Add(combo);
            _y += FieldRowHeight;
            return combo;
        }

        // Muted description text, e.g. under a checkbox.
        protected Label AddDescriptionLabel(string text)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point(ContentLeft, _y),
                AutoSize = false,
                Size = new Size(ContentWidth, LabelRowHeight),
                ForeColor = SystemColors.GrayText
            };
            Body.Controls.Add(label);
            // Advances 22px, a little more than the 18px label height, leaving a gap before the
            // next row.
            _y += 22;
            return label;
        }

        protected void AddSpacer(int pixels)
        {
            _y += pixels;
        }

        // Custom layout support for sections with non-standard rows/heights: read the
        // current cursor, place a control, then advance the actual height used.
        protected int CurrentY { get { return _y; } }
        /// <summary>
        /// Callers must advance by the height they actually used, or later rows will overlap.
        /// </summary>
        protected void AdvanceRow(int height) { _y += height; }
        protected void AddRaw(Control control) { Body.Controls.Add(control); }

        private void AddLabelColumn(string labelText)
        {
            var label = new Label
            {
                Text = labelText,
                Location = new Point(ContentLeft, _y + 3),
                AutoSize = false,
                Size = new Size(LabelColumnWidth, LabelRowHeight),
                TextAlign = ContentAlignment.MiddleLeft
            };
            Body.Controls.Add(label);
        }

        // Call once all rows have been added to size the section UserControl and its body.
        protected void FinalizeLayout()
        {
            // Must be called after the last row; rows added later sit below the body's height and
            // are clipped. The extra 10px is bottom padding.
            Body.Height = _y + 10;
            Height = Body.Height;
        }
    }
}
