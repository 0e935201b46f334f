/*
 * Describes file associations and writes them into the current user's registry, one extension key,
 * one ProgId key and one open command per association. It tells the Windows shell to refresh its
 * cached associations only when at least one stored value actually changed.
 */
using System;
using Microsoft.Win32;

namespace CatalogBase
{
    public class FileAssociation
    {
        public string Extension { get; set; }
        public string ProgId { get; set; }
        public string FileTypeDescription { get; set; }
        public string ExecutableFilePath { get; set; }
    }

    /// <summary>
    /// Registers file extensions for the current user (HKCU\Software\Classes): the extension
    /// names its ProgId, and the ProgId's open command starts the executable with the file.
    /// </summary>
    public static class FileAssociations
    {
        /// <summary>
        /// Shell notification that associations changed; with the flush flag, the call returns only
        /// after the notification has been handled.
        /// </summary>
        private const uint SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_FLUSH = 0x1000;

        public static void EnsureAssociationsSet(params FileAssociation[] associations)
        {
            bool madeChanges = false;
            foreach (FileAssociation association in associations)
            {
                // The |= operator does not short-circuit, so all three keys are written for every
                // association even after an earlier change was found.
                madeChanges |= SetKeyDefaultValue(@"Software\Classes\" + association.Extension, association.ProgId);
                madeChanges |= SetKeyDefaultValue(@"Software\Classes\" + association.ProgId, association.FileTypeDescription);
                // Example: executable C:\Tools\app.exe gives "C:\Tools\app.exe" "%1"; the quotes
                // keep paths with spaces whole, and the shell puts the opened file's path in place
                // of %1.
                madeChanges |= SetKeyDefaultValue(@"Software\Classes\" + association.ProgId + @"\shell\open\command",
                    "\"" + association.ExecutableFilePath + "\" \"%1\"");
            }

            // Only the Windows shell caches associations and has shell32 to tell.
            if (madeChanges && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                CBUtil.SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
            }
        }

        private static bool SetKeyDefaultValue(string keyPath, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                // A key with no default value returns null, which differs from any non-null value,
                // so a new key is always written; an equal value is left untouched and reports no
                // change.
                if (key.GetValue(null) as string == value)
                {
                    return false;
                }
                key.SetValue(null, value);
                return true;
            }
        }
    }
}
