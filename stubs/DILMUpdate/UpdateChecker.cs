// Stand-in for the maker's DILMUpdate library: the client of the maker's update service. Instead of the
// service it reads the JSON file that the connection string names (the program hands it the
// DILMNotification connection string; the format is described at the top of
// stubs/DILMNotification/NotificationChecker.cs). It uses the "updates" list:
//   "updates": [ { "product": "DILM Deployment Utility", "latestVersion": "1.2.0.0",
//                  "isMandatory": false, "downloadUrl": "https://..." } ]
// and compares the running version with latestVersion of the configured application name.
// No connection string, no file, or no entry for the application: the check fails (Success false, an
// ErrorMessage, and CheckError for the background checks).
using System;
using DILMNotification;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DILMUpdate.Models;
using Newtonsoft.Json;

namespace DILMUpdate
{
    public sealed class DILMUpdateConfig
    {
        private string applicationName;
        private string connectionString;

        internal static string ApplicationName { get; private set; }
        internal static string ConnectionString { get; private set; }

        private DILMUpdateConfig()
        {
        }

        public static void Initialize(Action<DILMUpdateConfig> configure)
        {
            DILMUpdateConfig cfg = new DILMUpdateConfig();
            configure?.Invoke(cfg);
            ApplicationName = cfg.applicationName;
            ConnectionString = cfg.connectionString;
        }

        public DILMUpdateConfig WithApplicationName(string name)
        {
            applicationName = name;
            return this;
        }

        /// <summary>The path of the service file; environment variables are expanded, a relative path is taken from the program's folder.</summary>
        public DILMUpdateConfig WithConnectionString(string value)
        {
            connectionString = value;
            return this;
        }
    }
}

namespace DILMUpdate.Models
{
    public enum UpdateCheckStatus
    {
        NoUpdateAvailable,
        UpdateAvailable,
        MandatoryUpdate,
        Error
    }

    public class UpdateInfo
    {
        public string LatestVersion { get; set; }
        public bool IsMandatory { get; set; }
        public string DownloadUrl { get; set; }
    }

    public class UpdateCheckResult
    {
        public UpdateCheckStatus Status { get; internal set; }
        public UpdateInfo UpdateInfo { get; internal set; }
        public string ErrorMessage { get; internal set; }

        public bool Success
        {
            get { return Status != UpdateCheckStatus.Error; }
        }

        public bool HasUpdate
        {
            get { return Status == UpdateCheckStatus.UpdateAvailable || Status == UpdateCheckStatus.MandatoryUpdate; }
        }
    }
}

namespace DILMUpdate.Services
{
    public class UpdateEventArgs : EventArgs
    {
        public UpdateEventArgs(UpdateCheckResult result)
        {
            Result = result;
        }

        public UpdateCheckResult Result { get; private set; }
    }

    /// <summary>Compares the running version with the newest one, now and then on a background timer or on request.</summary>
    public sealed class UpdateChecker : IDisposable
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

        private readonly string productName;
        private readonly string currentVersion;
        private readonly object checkLock = new object();
        private string announcedVersion;
        private Timer timer;

        public event EventHandler<UpdateEventArgs> UpdateAvailable;
        public event EventHandler<UpdateEventArgs> MandatoryUpdateRequired;
        public event EventHandler<UpdateEventArgs> CheckError;

        /// <summary>The registration GUID identifies the installation to the maker's service; the file needs none.</summary>
        public UpdateChecker(string productName, string currentVersion, Guid registrationGuid)
        {
            this.productName = productName;
            this.currentVersion = currentVersion;
        }

        /// <summary>Starts the background checks, first at once or after one interval. Each newer version is announced once.</summary>
        public void Start(bool checkImmediately)
        {
            if (timer == null)
            {
                timer = new Timer(state => BackgroundCheck(), null, checkImmediately ? TimeSpan.Zero : CheckInterval, CheckInterval);
            }
        }

        /// <summary>Checks now; the answer is returned, no event is raised.</summary>
        public Task<UpdateCheckResult> CheckNowAsync()
        {
            return Task.Run(() => Check());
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

        private void BackgroundCheck()
        {
            if (!Monitor.TryEnter(checkLock))
            {
                return;
            }

            try
            {
                UpdateCheckResult result = Check();
                if (!result.Success)
                {
                    CheckError?.Invoke(this, new UpdateEventArgs(result));
                }
                else if (result.HasUpdate && result.UpdateInfo.LatestVersion != announcedVersion)
                {
                    announcedVersion = result.UpdateInfo.LatestVersion;
                    if (result.Status == UpdateCheckStatus.MandatoryUpdate)
                    {
                        MandatoryUpdateRequired?.Invoke(this, new UpdateEventArgs(result));
                    }
                    else
                    {
                        UpdateAvailable?.Invoke(this, new UpdateEventArgs(result));
                    }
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

        private UpdateCheckResult Check()
        {
            try
            {
                string connectionString = DILMUpdateConfig.ConnectionString;
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    return Failed("No update service connection string is configured.");
                }

                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.ExpandEnvironmentVariables(connectionString.Trim()));
                if (!File.Exists(path))
                {
                    return Failed("The update service file was not found: " + path);
                }

                string application = string.IsNullOrEmpty(DILMUpdateConfig.ApplicationName) ? productName : DILMUpdateConfig.ApplicationName;
                ServiceFile file = JsonConvert.DeserializeObject<ServiceFile>(File.ReadAllText(path));
                VersionEntry entry = file?.Updates?.FirstOrDefault(u => u != null && string.Equals(u.Product, application, StringComparison.OrdinalIgnoreCase));
                if (entry == null || string.IsNullOrEmpty(entry.LatestVersion))
                {
                    return Failed("The update service has no version information for " + application + ".");
                }

                UpdateInfo info = new UpdateInfo { LatestVersion = entry.LatestVersion, IsMandatory = entry.IsMandatory, DownloadUrl = entry.DownloadUrl };
                UpdateCheckStatus status = UpdateCheckStatus.NoUpdateAvailable;
                if (NotificationChecker.ParseVersion(entry.LatestVersion) > NotificationChecker.ParseVersion(currentVersion))
                {
                    status = entry.IsMandatory ? UpdateCheckStatus.MandatoryUpdate : UpdateCheckStatus.UpdateAvailable;
                }
                return new UpdateCheckResult { Status = status, UpdateInfo = info };
            }
            catch (Exception ex)
            {
                return Failed(ex.Message);
            }
        }

        private static UpdateCheckResult Failed(string message)
        {
            return new UpdateCheckResult { Status = UpdateCheckStatus.Error, ErrorMessage = message };
        }

        private sealed class ServiceFile
        {
            public List<VersionEntry> Updates { get; set; }
        }

        private sealed class VersionEntry
        {
            public string Product { get; set; }
            public string LatestVersion { get; set; }
            public bool IsMandatory { get; set; }
            public string DownloadUrl { get; set; }
        }
    }
}
