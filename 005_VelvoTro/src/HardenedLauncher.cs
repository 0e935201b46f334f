/*
 * Wraps Process.Start for three kinds of target, each checked before launch, and reports the
 * result as a bool plus an error string instead of throwing. Each method clears error first,
 * validates its input and then starts the target through the shell. Any launch exception becomes
 * the returned message. A local file must exist, a URL must parse as absolute with the https
 * scheme, and an executable must exist on disk.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace VelvoTro
{
    /// <summary>Safe launch helpers for docs (existing local files, https URLs and executables).</summary>
    internal static class HardenedLauncher
    {
        internal static bool OpenLocalFile(string filePath, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(filePath))
            {
                error = "No file path was provided.";
                return false;
            }

            if (!File.Exists(filePath))
            {
                error = "File not found: " + filePath;
                return false;
            }

            try
            {
                // With shell execute, the file opens in whatever handler the system associates
                // with its extension, for example a browser for .html.
                Process.Start(new ProcessStartInfo(filePath) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        internal static bool OpenHttpsUrl(string url, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(url))
            {
                error = "No URL was provided.";
                return false;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                error = "Documentation URL is not a valid https:// address.";
                return false;
            }

            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        internal static bool LaunchProcess(string exePath, string arguments, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            {
                error = "Executable not found.";
                return false;
            }

            try
            {
                // A null argument string becomes empty. The working directory is the executable's
                // own folder, so any relative paths the manager resolves start from there.
                var psi = new ProcessStartInfo(exePath)
                {
                    Arguments = arguments ?? string.Empty,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(exePath)
                };
                Process.Start(psi);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
    }
}
