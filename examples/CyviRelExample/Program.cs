using System;
using System.Windows.Forms;
using CyviRel;

namespace CyviRelExample
{
    /// <summary>
    /// Remembers a window's place: move, resize or maximize the window and close it; the next run
    /// opens it where it was left. A place saved off every screen is not restored.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Console.WriteLine("Window placements are kept in " + CyviRelConfig.StorageFolder);
            Form form = new Form { Name = "CyviRelExample", Text = "Move me, then close me" };
            FormPlacement.track(form);
            form.FormClosing += delegate { Console.WriteLine("Saved: " + form.Bounds + " " + form.WindowState); };
            form.Shown += delegate { Console.WriteLine("Opened at: " + form.Bounds + " " + form.WindowState); };
            Application.Run(form);
        }
    }
}
