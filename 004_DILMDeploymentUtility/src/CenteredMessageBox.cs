/*
 * Builds a modal dialog in code that stands in for MessageBox.Show but is placed over its owner.
 * The two shorter Show overloads fill in an OK button, no icon and the first button as default,
 * then pass everything to the full overload. That overload lays out an optional system icon, a
 * wrapping message label and one button per DialogResult. ResultsFor decides which buttons appear
 * and in what order, SystemIconFor picks the icon, and the value returned is the DialogResult of
 * the button that closed the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DILMDeploymentUtility
{
    /// <summary>
    /// A message box shown centred on its owner form, with the buttons, icon and default button
    /// of MessageBox.Show.
    /// </summary>
    internal static class CenteredMessageBox
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption)
        {
            return Show(owner, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return Show(owner, text, caption, buttons, icon, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton)
        {
            // The using block disposes the form once ShowDialog returns, because a form shown
            // modally is only hidden when it closes, not disposed.
            using (Form box = new Form())
            {
                box.Text = caption;
                box.FormBorderStyle = FormBorderStyle.FixedDialog;
                // With no owner there is no parent to centre on, so the dialog is centred on the
                // screen.
                box.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                box.MinimizeBox = box.MaximizeBox = box.ShowInTaskbar = false;
                box.AutoSize = true;
                box.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                box.Padding = new Padding(12);

                TableLayoutPanel layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
                Icon image = SystemIconFor(icon);
                if (image != null)
                {
                    // The icon goes in column 0, row 0, to the left of the message; the right
                    // margin of 12 keeps it off the text.
                    layout.Controls.Add(new PictureBox { Image = image.ToBitmap(), Size = new Size(32, 32), Margin = new Padding(0, 0, 12, 0) }, 0, 0);
                }
                // The maximum width is 480 pixels and a height of 0 means no limit, so long text
                // wraps and the auto-sized form grows downward instead of sideways.
                layout.Controls.Add(new Label { Name = "lblMessage", Text = text, AutoSize = true, MaximumSize = new Size(480, 0) }, 1, 0);

                FlowLayoutPanel buttonRow = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, 12, 0, 0) };
                DialogResult[] results = ResultsFor(buttons);
                for (int i = 0; i < results.Length; i++)
                {
                    // The caption is the enum name, such as Yes or Cancel. Clicking a button that
                    // carries a DialogResult closes the modal form, and ShowDialog returns that
                    // value.
                    Button button = new Button { Text = results[i].ToString(), DialogResult = results[i] };
                    buttonRow.Controls.Add(button);
                    // MessageBoxDefaultButton values are 0, 256 and 512, so dividing by 0x100
                    // gives the button index. For example, Button2 gives 256 / 256 = 1, the second
                    // button. An index past the last button shown matches none, and no accept
                    // button is set.
                    if (i == (int)defaultButton / 0x100)
                    {
                        box.AcceptButton = button;
                    }
                    // Escape maps to the Cancel button where there is one, and a lone OK button is
                    // both the accept and the cancel button. With YesNo or AbortRetryIgnore no
                    // cancel button is set.
                    if (results[i] == DialogResult.Cancel || results.Length == 1)
                    {
                        box.CancelButton = button;
                    }
                }
                layout.Controls.Add(buttonRow, 1, 1);
                box.Controls.Add(layout);

                return box.ShowDialog(owner);
            }
        }

        private static DialogResult[] ResultsFor(MessageBoxButtons buttons)
        {
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
                case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
                case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
                case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
                case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
                // Any other value, OK included, gives a single OK button.
                default: return new[] { DialogResult.OK };
            }
        }

        private static Icon SystemIconFor(MessageBoxIcon icon)
        {
            switch (icon)
            {
                case MessageBoxIcon.Error: return SystemIcons.Error;
                case MessageBoxIcon.Warning: return SystemIcons.Warning;
                case MessageBoxIcon.Information: return SystemIcons.Information;
                case MessageBoxIcon.Question: return SystemIcons.Question;
                // None, and any value not listed above, gives no icon, so no picture box is added
                // and column 0 stays empty.
                default: return null;
            }
        }
    }
}
