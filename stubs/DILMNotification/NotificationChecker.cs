// Stand-in for the maker's DILMNotification library: the client of the maker's notification service.
// Instead of the service it reads a JSON file on this machine that holds what the service would answer.
//
// Where the file is: the program's App.config, connectionStrings entry "DILMNotification". The whole
// connection string is the file's path; environment variables (%NAME%) are expanded and a relative path
// is taken from the program's folder. The same file serves the DILMUpdate stand-in.
//
// What it holds (names are matched without regard to case; a field left out sets no limit):
//   {
//     "notifications": [
//       { "id": "welcome-1",                       required; dismissing remembers it
//         "product": "DILM Deployment Utility",    shown to this product only
//         "minVersion": "1.0", "maxVersion": "1.9.9.9",   running versions it is shown to (inclusive)
//         "startDate": "2025-01-01", "endDate": "2030-12-31T23:59:59",   when it is shown
//         "title": "...", "message": "...",
//         "actionUrl": "dilmupdate://check" }      optional; http(s) links open in the browser
//     ],
//     "updates": [
//       { "product": "DILM Deployment Utility", "latestVersion": "1.2.0.0", "isMandatory": false,
//         "downloadUrl": "https://..." }           read by DILMUpdate only
//     ]
//   }
//
// Dismissed notification ids are kept, one a line, in %LocalAppData%\DILMNotification\dismissed.txt.
// No connection string, no file or a file that is not such JSON: the check raises CheckError.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace DILMNotification
{
    public static class DILMNotificationConfig
    {
        /// <summary>The program's connectionStrings entry "DILMNotification": the path of the service file.</summary>
        public static string ConnectionString
        {
            get { return ConfigurationManager.ConnectionStrings["DILMNotification"]?.ConnectionString; }
        }
    }

    /// <summary>One notification of the maker's service.</summary>
    public class Notification
    {
        public string Id { get; set; }
        public string Product { get; set; }
        public string MinVersion { get; set; }
        public string MaxVersion { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string ActionUrl { get; set; }

        /// <summary>Set when the user marks it as read; kept in memory only.</summary>
        [JsonIgnore]
        public bool IsRead { get; set; }
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(List<Notification> activeNotifications, string errorMessage)
        {
            ActiveNotifications = activeNotifications;
            ErrorMessage = errorMessage;
        }

        /// <summary>The notifications shown for this product and version, not dismissed.</summary>
        public List<Notification> ActiveNotifications { get; private set; }

        /// <summary>Why the check failed (CheckError only).</summary>
        public string ErrorMessage { get; private set; }
    }

    /// <summary>Checks the service file now and then for the notifications of one product and version.</summary>
    public sealed class NotificationChecker : IDisposable
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(1);

        private readonly string productName;
        private readonly Version productVersion;
        private readonly object checkLock = new object();
        private readonly object stateLock = new object();
        private readonly HashSet<string> seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> dismissedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private List<Notification> lastActiveNotifications = new List<Notification>();
        private Timer timer;

        public event EventHandler<NotificationEventArgs> NotificationsChecked;
        public event EventHandler<NotificationEventArgs> NewNotificationsAvailable;
        public event EventHandler<NotificationEventArgs> CheckError;

        /// <summary>The registration GUID identifies the installation to the maker's service; the file needs none.</summary>
        public NotificationChecker(string productName, string productVersion, Guid registrationGuid)
        {
            this.productName = productName;
            this.productVersion = ParseVersion(productVersion);
        }

        /// <summary>The notifications found by the last check, less those dismissed since.</summary>
        public List<Notification> LastActiveNotifications
        {
            get { lock (stateLock) { return lastActiveNotifications; } }
        }

        /// <summary>Starts checking on a background timer, first at once or after one interval.</summary>
        public void Start(bool checkImmediately)
        {
            if (timer == null)
            {
                timer = new Timer(state => Check(), null, checkImmediately ? TimeSpan.Zero : CheckInterval, CheckInterval);
            }
        }

        /// <summary>Hides the notification from now on, in this and later runs.</summary>
        public void DismissNotification(Notification notification)
        {
            if (notification == null || string.IsNullOrEmpty(notification.Id))
            {
                return;
            }

            lock (stateLock)
            {
                dismissedIds.Add(notification.Id);
                lastActiveNotifications = lastActiveNotifications.Where(n => !string.Equals(n.Id, notification.Id, StringComparison.OrdinalIgnoreCase)).ToList();
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DismissedFilePath));
                File.AppendAllText(DismissedFilePath, notification.Id + Environment.NewLine);
            }
            catch (Exception)
            {
                // Not written: it stays dismissed for this run only.
            }
        }

        public void Dispose()
        {
            Timer t = timer;
            timer = null;
            if (t != null)
            {
                t.Dispose();
            }
        }

        private static string DismissedFilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DILMNotification", "dismissed.txt");
            }
        }

        private void Check()
        {
            if (!Monitor.TryEnter(checkLock))
            {
                return;
            }

            try
            {
                List<Notification> all;
                try
                {
                    all = ReadServiceFile();
                }
                catch (Exception ex)
                {
                    CheckError?.Invoke(this, new NotificationEventArgs(LastActiveNotifications, ex.Message));
                    return;
                }

                List<Notification> active;
                bool hasNew = false;
                lock (stateLock)
                {
                    if (File.Exists(DismissedFilePath))
                    {
                        dismissedIds.UnionWith(File.ReadAllLines(DismissedFilePath).Select(l => l.Trim()).Where(l => l.Length > 0));
                    }

                    active = all.Where(n => n != null && !string.IsNullOrEmpty(n.Id) && !dismissedIds.Contains(n.Id) && IsShown(n)).ToList();
                    foreach (Notification n in active)
                    {
                        n.IsRead = lastActiveNotifications.Any(p => string.Equals(p.Id, n.Id, StringComparison.OrdinalIgnoreCase) && p.IsRead);
                        if (seenIds.Add(n.Id))
                        {
                            hasNew = true;
                        }
                    }
                    lastActiveNotifications = active;
                }

                NotificationsChecked?.Invoke(this, new NotificationEventArgs(active, null));
                if (hasNew)
                {
                    NewNotificationsAvailable?.Invoke(this, new NotificationEventArgs(active, null));
                }
            }
            catch (Exception)
            {
                // A handler failed (e.g. the form is closing); the next check tries again.
            }
            finally
            {
                Monitor.Exit(checkLock);
            }
        }

        private static List<Notification> ReadServiceFile()
        {
            string connectionString = DILMNotificationConfig.ConnectionString;
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                throw new InvalidOperationException("No connection string named DILMNotification is configured.");
            }

            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.ExpandEnvironmentVariables(connectionString.Trim()));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("The notification service file was not found: " + path, path);
            }

            ServiceFile file = JsonConvert.DeserializeObject<ServiceFile>(File.ReadAllText(path));
            return file?.Notifications ?? new List<Notification>();
        }

        private bool IsShown(Notification n)
        {
            DateTime now = DateTime.Now;
            return (string.IsNullOrEmpty(n.Product) || string.Equals(n.Product, productName, StringComparison.OrdinalIgnoreCase))
                && (string.IsNullOrEmpty(n.MinVersion) || productVersion >= ParseVersion(n.MinVersion))
                && (string.IsNullOrEmpty(n.MaxVersion) || productVersion <= ParseVersion(n.MaxVersion))
                && (!n.StartDate.HasValue || now >= n.StartDate.Value)
                && (!n.EndDate.HasValue || now <= n.EndDate.Value);
        }

        /// <summary>"1.2.3.4" (also "1.2" or "1.2.3+build") as a four-part version; what can't be read counts as 0.</summary>
        public static Version ParseVersion(string text)
        {
            int[] parts = new int[4];
            string[] pieces = new string((text ?? "").TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Split('.');
            for (int i = 0; i < parts.Length && i < pieces.Length; i++)
            {
                int.TryParse(pieces[i], out parts[i]);
            }
            return new Version(parts[0], parts[1], parts[2], parts[3]);
        }

        private sealed class ServiceFile
        {
            public List<Notification> Notifications { get; set; }
        }
    }
}
