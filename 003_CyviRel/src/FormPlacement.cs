/*
 * Remembers each form's bounds and maximized state between runs in one text file under the storage
 * folder, one pipe-separated line per form name. track wires restore to Load and save to
 * FormClosing, so it must be called before the form loads. save reads every stored line through
 * load, replaces the entry for this form and rewrites the whole file. restore looks up the form by
 * Name and applies the bounds only when they overlap some screen. Read, write and parse errors are
 * caught and ignored, leaving the form's default placement.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace CyviRel
{
    /// <summary>Saves and restores window size, position and maximized state per form.</summary>
    public static class FormPlacement
    {
        private const string fileName = "FormPlacement.txt";

        private static string storePath
        {
            get { return Path.Combine(CyviRelConfig.StorageFolder, fileName); }
        }

        /// <summary>
        /// Must be called before Load fires, or the first restore is missed and only saving takes
        /// effect.
        /// </summary>
        public static void track(Form form)
        {
            form.Load += delegate(object sender, EventArgs e) { FormPlacement.restore(form); };
            form.FormClosing += delegate(object sender, FormClosingEventArgs e) { FormPlacement.save(form); };
        }

        public static void restore(Form form)
        {
            try
            {
                string[] parts;
                // The lookup ignores case because load builds an OrdinalIgnoreCase dictionary, and
                // load keeps only lines with at least five fields, so parts[1] to parts[4] exist;
                // a non-numeric field throws and the catch leaves the default placement.
                if (!load().TryGetValue(form.Name, out parts)) return;

                int l    = int.Parse(parts[1]);
                int t    = int.Parse(parts[2]);
                int w    = int.Parse(parts[3]);
                int h    = int.Parse(parts[4]);

                // Fixed-border forms keep their designed size and take only the saved position,
                // e.g. a saved 100|50|800|600 on a 400x300 dialog gives bounds (100, 50, 400,
                // 300).
                bool resizable = form.FormBorderStyle == FormBorderStyle.Sizable
                              || form.FormBorderStyle == FormBorderStyle.SizableToolWindow;
                Rectangle bounds = new Rectangle(l, t, resizable ? w : form.Width, resizable ? h : form.Height);
                // Bounds that touch no working area, such as those saved on a monitor no longer
                // attached, are dropped and the form opens where it normally would.
                if (!isOnScreen(bounds)) return;

                // Without Manual, the start position setting would override the bounds set next.
                form.StartPosition = FormStartPosition.Manual;
                form.Bounds = bounds;

                FormWindowState state;
                // The sixth field is optional, and maximizing is applied only to forms that offer
                // the maximize box.
                if (parts.Length > 5 && Enum.TryParse(parts[5], out state)
                    && state == FormWindowState.Maximized && form.MaximizeBox)
                {
                    form.WindowState = FormWindowState.Maximized;
                }
            }
            catch (Exception) { }
        }

        public static void save(Form form)
        {
            try
            {
                // Forms without a name have no key to store them under.
                if (form.Name == null || form.Name.Trim() == "") return;

                // While maximized or minimized, RestoreBounds holds the normal-state rectangle, so
                // that is stored; a minimized form is recorded as Normal.
                Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
                FormWindowState state = form.WindowState == FormWindowState.Maximized ? FormWindowState.Maximized : FormWindowState.Normal;
                Dictionary<string, string[]> all = load();
                all[form.Name] = new[]
                {
                    form.Name, bounds.Left.ToString(), bounds.Top.ToString(),
                    bounds.Width.ToString(), bounds.Height.ToString(), state.ToString()
                };

                List<string> lines = new List<string>();
                foreach (string[] parts in all.Values) lines.Add(string.Join("|", parts));

                Directory.CreateDirectory(CyviRelConfig.StorageFolder);
                File.WriteAllText(storePath, string.Join("\n", lines));
            }
            catch (Exception) { }
        }

        private static Dictionary<string, string[]> load()
        {
            Dictionary<string, string[]> all
                = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            string text;
            try
            {
                text = File.Exists(storePath) ? File.ReadAllText(storePath) : "";
            }
            catch (Exception) { return all; }

            // Trimming each line also strips the carriage return of CRLF line endings; when a name
            // repeats, the later line wins.
            foreach (string raw in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = raw.Trim().Split(new[] { '|' });
                if (parts.Length >= 5 && parts[0].Trim() != "") all[parts[0].Trim()] = parts;
            }
            return all;
        }

        private static bool isOnScreen(Rectangle bounds)
        {
            foreach (Screen screen in Screen.AllScreens)
            {
                if (screen.WorkingArea.IntersectsWith(bounds)) return true;
            }
            return false;
        }
    }
}
