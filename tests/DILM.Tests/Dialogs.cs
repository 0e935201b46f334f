using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DILM.Tests
{
    /// <summary>Answers the modal dialogs that an action opens, one answer a dialog, as a user would.</summary>
    internal static class Dialogs
    {
        /// <summary>Answers every message box with the same button and returns the last text shown.</summary>
        public static string Answer(DialogResult answer, Action action)
        {
            return AnswerAll(answer, action).LastOrDefault();
        }

        public static List<string> AnswerAll(DialogResult answer, Action action)
        {
            var shown = new List<string>();
            Handle(action, form => { shown.Add(Text(form)); form.DialogResult = answer; });
            return shown;
        }

        /// <summary>
        /// Runs the action; each dialog it opens goes to the handler, which answers it. The handler
        /// runs from the dialog's own message loop, so a dialog it opens in turn is answered too.
        /// </summary>
        public static void Handle(Action action, Action<Form> handler)
        {
            var seen = new HashSet<Form>();
            using (var timer = new Timer { Interval = 150 })
            {
                timer.Tick += delegate
                {
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.Modal && !seen.Contains(f)).ToList())
                    {
                        seen.Add(dialog);
                        dialog.BeginInvoke(handler, dialog);
                    }
                };
                timer.Start();
                action();
            }
        }

        /// <summary>The message of a message box (CenteredMessageBox or MessageBox).</summary>
        public static string Text(Form box)
        {
            Control label = box.Controls.Find("lblMessage", true).FirstOrDefault();
            if (label != null) return label.Text;
            FieldInfo field = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            return field != null ? (string)field.GetValue(box) : box.Text;
        }

        /// <summary>Clicks the dialog's button with this text.</summary>
        public static void Click(Form dialog, string buttonText)
        {
            All<Button>(dialog).First(b => b.Text.Replace("&", "") == buttonText).PerformClick();
        }

        /// <summary>Types a path into a file dialog's "File name" box and presses its button.</summary>
        public static void ChooseFile(Form fileDialog, string path, string buttonText)
        {
            Label label = All<Label>(fileDialog).First(l => l.Text == "File name:");
            All<ComboBox>(fileDialog).OrderBy(c => Math.Abs(c.Top - label.Top)).First().Text = path;
            Click(fileDialog, buttonText);
        }

        public static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T match) yield return match;
                foreach (T inner in All<T>(child)) yield return inner;
            }
        }
    }
}
