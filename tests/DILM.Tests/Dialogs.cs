using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DILM.Tests
{
    /// <summary>Answers the message boxes that an action shows, as a user would, and returns their texts.</summary>
    internal static class Dialogs
    {
        public static string Answer(DialogResult answer, Action action)
        {
            return AnswerAll(answer, action).LastOrDefault();
        }

        public static List<string> AnswerAll(DialogResult answer, Action action)
        {
            var shown = new List<string>();
            using (var timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.Visible).ToList())
                    {
                        shown.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        box.DialogResult = answer;
                    }
                };
                timer.Start();
                action();
            }
            return shown;
        }
    }
}
