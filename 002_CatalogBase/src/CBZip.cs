/*
 * Packs a folder into one zip archive and places it in a target folder. Each method first
 * normalizes its inputs: a trailing backslash on folders, a leading dot on the extension, and the
 * extension appended to the name. It then builds the archive in the system temp folder and removes
 * older copies in the source and target folders. Finally it copies the new archive to the target
 * and deletes the temp file. zipFolderContents can leave out earlier .sccpac archives file by
 * file, while zipCatalogContents always packs the whole folder tree.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace CatalogBase
{
    class CBZip
    {
        /// <summary>
        /// Example: name "pack" with extension "sccpac" becomes "pack.sccpac", the archive is built
        /// as the temp folder plus "pack.sccpac", and it ends up as zipTargetFolder plus
        /// "pack.sccpac".
        /// </summary>
        internal static void zipFolderContents(string zipSourcePath, string zipFileName, string zipTargetFolder, string extension = ".sccpac", bool ignoreDirectories = true)
        {
            try
            {
                string sourceFolderPath = zipSourcePath;

                if (!sourceFolderPath.EndsWith(@"\"))
                {
                    sourceFolderPath += @"\";
                }

                // The archive is written outside the source folder so that it is not among the
                // files being read while it is built.
                string tempFilePath = Path.GetTempPath();
                if (!tempFilePath.EndsWith(@"\"))
                {
                    tempFilePath += @"\";
                }

                if (!extension.StartsWith("."))
                {
                    extension = "." + extension;
                }

                if (!zipFileName.EndsWith(extension))
                {
                    zipFileName += extension;
                }

                if (!tempFilePath.EndsWith(zipFileName))
                {
                    tempFilePath += zipFileName;
                }

                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                if (!zipSourcePath.EndsWith(@"\"))
                {
                    zipSourcePath += @"\";
                }

                // An older archive of the same name at the top of the source folder is removed so
                // that it is not packed into the new one.
                if (File.Exists(zipSourcePath + zipFileName))
                {
                    File.Delete(zipSourcePath + zipFileName);
                }

                if (!zipTargetFolder.EndsWith(@"\"))
                {
                    zipTargetFolder += @"\";
                }

                // CreateDirectory also makes any missing parent folders of the target.
                if (!Directory.Exists(zipTargetFolder))
                {
                    Directory.CreateDirectory(zipTargetFolder);
                }

                // When true, files are added one at a time and .sccpac files at any depth are left
                // out; subfolders still appear in entry names, but folders holding no files get no
                // entry. When false, CreateFromDirectory packs everything, empty folders included.
                if (ignoreDirectories)
                {
                    using (ZipArchive archive = ZipFile.Open(tempFilePath, ZipArchiveMode.Create))
                    {
                        // Lists files in every subfolder; the skip test below checks the fixed
                        // suffix ".sccpac", whatever extension was passed in.
                        foreach (var filePath in Directory.GetFiles(zipSourcePath, "*", SearchOption.AllDirectories))
                        {
                            // Skip .sccpac files
                            if (filePath.EndsWith(".sccpac", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            // Keeps the path relative to the source. For example, source "C:\a\"
                            // and file "C:\a\b\c.txt" give entry "b\c.txt". Under Mono the listed
                            // path is the source as given plus "/b/c.txt", so the "/" in front is cut.
                            string entryName = filePath.Substring(zipSourcePath.Length).TrimStart(Path.DirectorySeparatorChar);

                            archive.CreateEntryFromFile(filePath, entryName, CompressionLevel.Fastest);
                        }
                    }
                }
                else
                {
                    // Passing false keeps the source folder's own name out of the entry paths.
                    ZipFile.CreateFromDirectory(zipSourcePath, tempFilePath, CompressionLevel.Fastest, false);
                }

                if (File.Exists(sourceFolderPath + zipFileName))
                {
                    File.Delete(sourceFolderPath + zipFileName);
                }

                // File.Copy without overwrite throws if the target file exists, so an older
                // archive there is deleted first.
                if (File.Exists(zipTargetFolder + zipFileName))
                {
                    File.Delete(zipTargetFolder + zipFileName);
                }

                File.Copy(tempFilePath, zipTargetFolder + zipFileName);

                // Reached only when every step above succeeds; an exception leaves the temp
                // archive in place.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Same preparation as above, but it always packs every file and folder with no filtering.
        /// An existing target archive is removed before the copy, as above.
        /// </summary>
        internal static void zipCatalogContents(string zipSourcePath, string zipFileName, string zipTargetFolder, string extension = ".catpac")
        {
            try
            {
                string sourceFolderPath = zipSourcePath;

                if (!sourceFolderPath.EndsWith(@"\"))
                {
                    sourceFolderPath += @"\";
                }

                string tempFilePath = Path.GetTempPath();

                if (!tempFilePath.EndsWith(@"\"))
                {
                    tempFilePath += @"\";
                }

                if (!extension.StartsWith("."))
                {
                    extension = "." + extension;
                }

                if (!zipFileName.EndsWith(extension))
                {
                    zipFileName += extension;
                }

                if (!tempFilePath.EndsWith(zipFileName))
                {
                    tempFilePath += zipFileName;
                }

                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                if (!zipSourcePath.EndsWith(@"\"))
                {
                    zipSourcePath += @"\";
                }

                if (File.Exists(zipSourcePath + zipFileName))
                {
                    File.Delete(zipSourcePath + zipFileName);
                }

                if (!zipTargetFolder.EndsWith(@"\"))
                {
                    zipTargetFolder += @"\";
                }

                if (!Directory.Exists(zipTargetFolder))
                {
                    Directory.CreateDirectory(zipTargetFolder);
                }

                // Only the same-named archive at the top of the source was removed, so any other
                // archive files under the source, such as older .catpac files in subfolders, are
                // packed too.
                ZipFile.CreateFromDirectory(zipSourcePath, tempFilePath, CompressionLevel.Fastest, false);

                if (File.Exists(sourceFolderPath + zipFileName))
                {
                    File.Delete(sourceFolderPath + zipFileName);
                }

                if (File.Exists(zipTargetFolder + zipFileName))
                {
                    File.Delete(zipTargetFolder + zipFileName);
                }

                File.Copy(tempFilePath, zipTargetFolder + zipFileName);

                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }
            }
            catch (Exception err)
            {
                throw err;
            }
        }
    }
}
