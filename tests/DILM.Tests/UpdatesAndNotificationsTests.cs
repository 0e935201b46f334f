/*
 * Tests the update check and the notification badge against a JSON feed written beside the test
 * binaries. Each test writes the feed with WriteFeed, drives a ProgramWindow, and reads the result
 * through Shown. Shown runs an action and records either a modal dialog's text or labels, or else
 * the labels of a visible modeless UpdateAvailableForm. Pump keeps the message loop running so
 * that results produced later reach the UI before assertions run. The constructor resets settings
 * and Dispose deletes the feed, so each test starts fresh and leaves no feed behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DILMNotification;
using DILMUpdate.UI;
using Xunit;

namespace DILM.Tests
{
    /// <summary>
    /// Help > Check for Updates, the update checker at start and the notification badge, with the feed that
    /// the program's App.config names written beside the tests (the program runs unregistered).
    /// </summary>
    public class UpdatesAndNotificationsTests : IDisposable
    {
        /// <summary>
        /// All tests share this single path, so every WriteFeed call replaces the feed of the
        /// previous call.
        /// </summary>
        static readonly string Feed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DILMServices.json");

        // Dismissed notifications are remembered across runs: each run uses ids of its own.
        readonly string run = Guid.NewGuid().ToString("N");

        /// <summary>
        /// xUnit creates a new instance for each test, so settings are reset before every test.
        /// </summary>
        public UpdatesAndNotificationsTests()
        {
            ProgramWindow.ResetSettings();
        }

        public void Dispose()
        {
            // File.Delete does not throw when the file is already gone, as it is after the test
            // that deletes the feed itself.
            File.Delete(Feed);
        }

        static void WriteFeed(string latestVersion, bool mandatory, string product = "DILM Deployment Utility", string notifications = "")
        {
            // Values are concatenated without escaping, so they must not contain quotes.
            // Notifications are inserted raw as array items, and an empty string gives an empty
            // array. For example, WriteFeed("1.2", true) writes one update with latestVersion
            // "1.2" and isMandatory true.
            File.WriteAllText(Feed, "{ \"notifications\": [" + notifications + "], \"updates\": [ { \"product\": \"" + product
                + "\", \"latestVersion\": \"" + latestVersion + "\", \"isMandatory\": " + (mandatory ? "true" : "false") + " } ] }");
        }

        /// <summary>
        /// Runs the WinForms message loop until the condition holds or 15 seconds pass. The
        /// condition is checked once more after the loop, so a condition met on the last pass still
        /// returns true.
        /// </summary>
        static bool Pump(Func<bool> until)
        {
            var clock = Stopwatch.StartNew();
            while (!until() && clock.Elapsed < TimeSpan.FromSeconds(15))
            {
                // Lets pending UI work, such as the results of a check, run on this thread.
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return until();
        }

        static UpdateAvailableForm OpenUpdateForm
        {
            // Picks only a visible modeless form, because a modal form reaches Shown through the
            // dialog callback instead.
            get { return Application.OpenForms.OfType<UpdateAvailableForm>().FirstOrDefault(f => f.Visible && !f.Modal); }
        }

        /// <summary>
        /// Runs the action and returns the message box it leads to, or the update form's labels after "modal " or
        /// "modeless "; the form is closed.
        /// </summary>
        static string Shown(Action action)
        {
            string shown = null;
            Dialogs.Handle(() =>
            {
                action();
                // Keeps pumping until the callback has recorded a modal dialog or a modeless form
                // has appeared.
                Pump(() => shown != null || OpenUpdateForm != null);
            }, dialog =>
            {
                shown = dialog is UpdateAvailableForm ? "modal " + Labels(dialog) : Dialogs.Text(dialog);
                // Setting DialogResult on a modal form closes it, which lets the action continue.
                dialog.DialogResult = DialogResult.OK;
            });
            UpdateAvailableForm modeless = OpenUpdateForm;
            // A modeless form is used only when no modal dialog was recorded. If neither appears
            // within the Pump timeout, the method returns null.
            if (shown == null && modeless != null)
            {
                shown = "modeless " + Labels(modeless);
                // Mono refuses Close while the form it holds active is a modal one, even one already closed.
                modeless.Dispose();
            }
            return shown;
        }

        static string CheckForUpdates(ProgramWindow window)
        {
            return Shown(() => window.Click("menuMainHelpCheckForUpdates"));
        }

        /// <summary>Starts the program with this newest version in the feed; returns what its update checker shows.</summary>
        static string StartWithNewestVersion(string latestVersion, bool mandatory)
        {
            WriteFeed(latestVersion, mandatory);
            ProgramWindow window = null;
            try
            {
                // Constructing the window starts its update check, so the construction itself is
                // the action. The window is captured so that finally can dispose it even if Shown
                // throws.
                return Shown(() => window = new ProgramWindow());
            }
            finally
            {
                window?.Dispose();
            }
        }

        static string Labels(Form form)
        {
            // Label texts are joined in the order that Dialogs.All returns them, separated by " |
            // ", which is the form the assertions match.
            return string.Join(" | ", Dialogs.All<Label>(form).Select(l => l.Text));
        }

        [Fact]
        public void CheckForUpdatesComparesTheRunningVersionWithTheNewest()
        {
            WriteFeed("1.0.0.0", false);
            using (var window = new ProgramWindow())
            {
                Assert.Equal("You are running the latest version (1.0.0.0).", CheckForUpdates(window));

                WriteFeed("1.1.0.0", false);
                Assert.Contains("modeless A newer version of DILM Deployment Utility is available. | Installed version: 1.0.0.0 | Newest version: 1.1.0.0", CheckForUpdates(window));

                WriteFeed("1.2", true);
                Assert.StartsWith("modal A required update of DILM Deployment Utility is available. | Installed version: 1.0.0.0 | Newest version: 1.2", CheckForUpdates(window));

                // The feed's only update entry is for another product, so the check fails with an
                // error instead of comparing versions.
                WriteFeed("1.3.0.0", false, "Another Product");
                Assert.Equal("Unable to check for updates: The update service has no version information for DILM Deployment Utility.", CheckForUpdates(window));

                File.Delete(Feed);
                Assert.StartsWith("Unable to check for updates: The update service file was not found: ", CheckForUpdates(window));
            }
        }

        [Fact]
        public void AtStartANewerVersionOpensTheUpdateFormAndAMandatoryOneOpensItModally()
        {
            string shown = StartWithNewestVersion("2.0.0.0", false);
            Assert.StartsWith("modeless A newer version of DILM Deployment Utility is available.", shown);
            Assert.Contains("Newest version: 2.0.0.0", shown);

            shown = StartWithNewestVersion("2.1.0.0", true);
            Assert.StartsWith("modal A required update of DILM Deployment Utility is available.", shown);
            Assert.Contains("Newest version: 2.1.0.0", shown);
        }

        [Fact]
        public void TheBadgeCountsThisVersionsNotificationsAndThePanelReadsDismissesAndActs()
        {
            // Of these five, only welcome and update should count. Old has a maxVersion below the
            // running 1.0, other belongs to another product, and ended has an endDate that has
            // passed. Ids include the run so that dismissals remembered from earlier runs do not
            // hide them.
            string notifications = string.Join(",",
                "{ \"id\": \"welcome-" + run + "\", \"product\": \"DILM Deployment Utility\", \"title\": \"Welcome\", \"message\": \"Hello\" }",
                "{ \"id\": \"update-" + run + "\", \"product\": \"DILM Deployment Utility\", \"minVersion\": \"1.0\", \"title\": \"Update\", \"message\": \"Check it\", \"actionUrl\": \"dilmupdate://check\" }",
                "{ \"id\": \"old-" + run + "\", \"product\": \"DILM Deployment Utility\", \"maxVersion\": \"0.9\", \"title\": \"Old\", \"message\": \"Not shown\" }",
                "{ \"id\": \"other-" + run + "\", \"product\": \"Another Product\", \"title\": \"Other\", \"message\": \"Not shown\" }",
                "{ \"id\": \"ended-" + run + "\", \"title\": \"Ended\", \"message\": \"Not shown\", \"endDate\": \"2020-01-01\" }");
            WriteFeed("1.0.0.0", false, notifications: notifications);
            using (var window = new ProgramWindow())
            {
                var badge = window.Get<NotificationBadge>("notificationBadge");
                var panel = window.Get<NotificationPanel>("notificationPanel");
                // Reads the private unreadCount field through reflection. The count is filled in
                // asynchronously, which is why the next line pumps until it reaches 2.
                Func<int> count = () => (int)typeof(NotificationBadge).GetField("unreadCount", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(badge);
                Func<string, Button> button = text => Dialogs.All<Button>(panel).FirstOrDefault(b => b.Text == text);
                Assert.True(Pump(() => count() == 2));

                // Raises the badge's click through the protected OnClick method.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(badge, new object[] { EventArgs.Empty });
                Assert.True(panel.Visible);
                // The panel header is filtered out, leaving each notification's title followed by
                // its message.
                Assert.Equal(new[] { "Welcome", "Hello", "Update", "Check it" }, Dialogs.All<Label>(panel).Select(l => l.Text).Where(t => t != "Notifications"));

                // FirstOrDefault takes the first Dismiss button, which belongs to Welcome, the
                // first notification listed.
                button("Dismiss").PerformClick();
                Assert.True(Pump(() => count() == 1 && !Dialogs.All<Label>(panel).Any(l => l.Text == "Welcome")));
                Assert.True(panel.HasNotifications);

                // After this click the unread count drops to zero, while the Update notification
                // stays in the panel.
                button("Mark as read").PerformClick();
                Assert.True(Pump(() => count() == 0));

                Assert.Equal("You are running the latest version (1.0.0.0).", Shown(() => button("Open").PerformClick()));
                Assert.False(panel.Visible);
            }
        }
    }
}
