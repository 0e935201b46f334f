/*
 * Public entry points that open documentation for a product and report what happened as a
 * DocOpenResult. OpenDocumentation tries three things in order: the local index file listed in the
 * manifest, then a registered https fallback URL, then asking the user whether to launch the
 * documentation manager. InstallDocumentation launches the manager directly. Most failure paths go
 * through Fail, which shows a modal message box before returning, so callers need a thread that
 * can show dialogs. A null or blank product key falls back to the configured default key.
 */
using System;
using System.IO;
using System.Windows.Forms;
using VelvoTro.Models;

namespace VelvoTro
{
    /// <summary>
    /// Single-call Help / View Documentation integration for installed GARBEBEX applications.
    /// Tries the local full manual, then optional online help, then hands off to GARBEBEXDocumentation.exe.
    /// </summary>
    public static class VelvoTro
    {
        private const string ManagerMissingHint =
            "Install GARBEBEX Documentation from the GARBEBEX Installation Manager, or download it from https://www.downloads.example.";

        public static bool IsDocumentationInstalled(string productKey = null)
        {
            var key = ResolveKey(productKey);
            // With no key given and no default configured, this returns false without reading the
            // manifest.
            return !string.IsNullOrEmpty(key) && DocManifestReader.IsInstalled(key);
        }

        public static DocOpenResult OpenDocumentation(string productKey = null, IWin32Window owner = null)
        {
            var key = ResolveKey(productKey);
            if (string.IsNullOrEmpty(key))
                return Fail(owner, "Documentation is not configured for this application.", DocOpenOutcome.NotAvailable);

            var entry = DocManifestReader.Find(key);
            // Keeping the entry here lets TryOnline and OfferManager use its display name; a
            // listed entry whose index file is missing falls through the same way as an absent
            // entry.
            if (entry != null && !string.IsNullOrEmpty(entry.IndexPath) && File.Exists(entry.IndexPath))
            {
                if (HardenedLauncher.OpenLocalFile(entry.IndexPath, out var error))
                    return new DocOpenResult(DocOpenOutcome.OpenedLocal, entry.IndexPath);
                // The index file exists but would not open, so this launch error becomes the
                // message shown later in place of the default online-failure text.
                return TryOnline(key, owner, entry, "Installed documentation could not be opened (" + error + ").");
            }

            return TryOnline(key, owner, entry, null);
        }

        public static DocOpenResult InstallDocumentation(string productKey = null, IWin32Window owner = null)
        {
            var exe = ResolveManagerExe();
            if (exe == null)
            {
                var message = "The GARBEBEX Documentation manager is not installed.\r\n\r\n" + ManagerMissingHint;
                return Fail(owner, message, DocOpenOutcome.NotAvailable);
            }

            // The manager lookup does not depend on the key; when no key resolves, ProductArgs
            // gives an empty string and the manager starts with no arguments.
            if (HardenedLauncher.LaunchProcess(exe, ProductArgs(ResolveKey(productKey)), out var launchError))
                return new DocOpenResult(DocOpenOutcome.LaunchedManager, exe);

            return Fail(owner, "The Documentation manager could not be launched (" + launchError + ").", DocOpenOutcome.Failed);
        }

        private static DocOpenResult TryOnline(string productKey, IWin32Window owner, InstalledDocEntry entry, string precedingMessage)
        {
            var online = VelvoTroConfig.GetOnlineFallback(productKey);
            // A fallback URL that fails validation or launch is skipped silently; its error is
            // discarded and the manager offer follows.
            if (!string.IsNullOrWhiteSpace(online) && HardenedLauncher.OpenHttpsUrl(online, out _))
                return new DocOpenResult(DocOpenOutcome.OpenedOnline, online);

            return OfferManager(productKey, owner, entry, precedingMessage);
        }

        private static DocOpenResult OfferManager(string productKey, IWin32Window owner, InstalledDocEntry entry, string precedingMessage)
        {
            // The entry is null when the manifest does not list the product, so the display name
            // falls back to the key.
            var displayName = string.IsNullOrEmpty(entry?.DisplayName) ? productKey : entry.DisplayName;
            var message = string.IsNullOrEmpty(precedingMessage)
                ? "Online documentation for " + displayName + " could not be opened."
                : precedingMessage;

            var exe = ResolveManagerExe();
            if (exe == null)
            {
                var text = message + "\r\n\r\n" + ManagerMissingHint;
                return Fail(owner, text, DocOpenOutcome.NotAvailable);
            }

            var prompt = message + "\r\n\r\nOpen the GARBEBEX Documentation manager to install a local copy?";
            // Declining the prompt returns NotAvailable without showing a second message box.
            if (MessageBox.Show(owner, prompt, "View Documentation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return new DocOpenResult(DocOpenOutcome.NotAvailable, message);

            if (HardenedLauncher.LaunchProcess(exe, ProductArgs(productKey), out var launchError))
                return new DocOpenResult(DocOpenOutcome.LaunchedManager, exe);

            return Fail(owner, "The Documentation manager could not be launched (" + launchError + ").", DocOpenOutcome.Failed);
        }

        private static DocOpenResult Fail(IWin32Window owner, string message, DocOpenOutcome outcome)
        {
            MessageBox.Show(owner, message, "View Documentation", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return new DocOpenResult(outcome, message);
        }

        private static string ResolveKey(string productKey)
        {
            if (!string.IsNullOrWhiteSpace(productKey))
                return productKey;
            return VelvoTroConfig.DefaultProductKey;
        }

        private static string ProductArgs(string productKey)
        {
            // Quotes are stripped and trailing backslashes trimmed so the key stays one quoted
            // argument; a backslash just before the closing quote would escape it under Windows
            // argument parsing. For example, a"b\ becomes --product "ab".
            if (!string.IsNullOrWhiteSpace(productKey))
                return "--product \"" + productKey.Replace("\"", string.Empty).TrimEnd('\\') + "\"";
            return string.Empty;
        }

        private static string ResolveManagerExe()
        {
            // The override is used only if that file exists; otherwise the search goes on to the
            // standard program folders.
            if (!string.IsNullOrEmpty(VelvoTroConfig.ManagerExePathOverride) && File.Exists(VelvoTroConfig.ManagerExePathOverride))
                return VelvoTroConfig.ManagerExePathOverride;

            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // The 64-bit Program Files folder is checked before the x86 one, and the first
            // existing candidate wins. GetFolderPath returns an empty string for an absent folder,
            // so such roots are skipped.
            foreach (var root in new[] { programFiles, programFilesX86 })
            {
                if (string.IsNullOrEmpty(root))
                    continue;
                var candidate = Path.Combine(root, "GARBEBEXSuite", "GARBEBEXDocumentation", "GARBEBEXDocumentation.exe");
                if (File.Exists(candidate))
                    return candidate;
            }

            return null;
        }
    }
}
