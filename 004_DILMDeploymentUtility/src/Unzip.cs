/*
 * Turns a deployment zip into an in-memory tree of folders, SQL scripts and .ispac packages. Each
 * of the three static readers first extracts the archive into a folder under the system temp path
 * named after the zip, then opens the zip again to walk its entries, so every Script or Ispac Path
 * points at the extracted copy rather than into the archive. Entries are grouped by their
 * top-level folder, or in returnFolders under one folder named after the zip, with folders found
 * through CatalogFolders.getFolder and created when it returns null. The Clear and directoryHas
 * helpers remove an earlier extraction so each one starts from an empty folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.IO;


namespace DILMDeploymentUtility
{
    class Unzip
    {
        /// <summary>
        /// Backing fields for the instance properties below; the static methods in this class take
        /// their inputs as parameters and do not touch them.
        /// </summary>
        string filePath;
        List<string> folderList;
        Catalogs cat_Catalogs;
        CatalogFolders cat_CatalogFolders;
        internal string FilePath
        {
            get
            {
                return filePath;
            }

            set
            {
                filePath = value;
            }
        }
        internal List<string> folders
        {
            get
            {
                return folderList;
            }

            set
            {
                folderList = value;
            }
        }
        internal Catalogs Catalogs
        {
            get
            {
                return cat_Catalogs;
            }

            set
            {
                cat_Catalogs = value;
            }
        }
        internal CatalogFolders CatalogFolders
        {
            get
            {
                return cat_CatalogFolders;
            }

            set
            {
                cat_CatalogFolders = value;
            }
        }

        internal Unzip()
        {

        }

        /// <summary>
        /// Builds or extends a Catalogs from the zip at path: adds a CatalogFile named after the
        /// zip, groups entries by top-level folder into a fresh CatalogFolders and assigns it to
        /// catalogs.CatalogFolders. extension must match the zip's extension without the dot, e.g.
        /// "zip", or the name keeps it: "Pkg.zip" with "ZIP" stays "Pkg.zip".
        /// </summary>
        internal static Catalogs returnCatalogs(string path, Catalogs catalogs, string extension)
        {
            try
            {
                // Extraction comes first; fPath is the temp folder ending in a backslash and
                // prefixes each file's Path below.
                string fPath = decompressZipFile(path);
                //get rid of the trailing portion in path I think we getting the zip file name.  Usually the extension should be a zip folder
                string zipFileName = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1).Replace("." + extension, "");
                // A null catalogs gets a new Catalogs named after the zip; in both cases the
                // CatalogFile for this zip is added.
                if (catalogs == null)
                {
                    catalogs = new Catalogs(zipFileName);
                }
                CatalogFile cf = new CatalogFile(zipFileName);
                catalogs.Add(cf);

                // Folders are collected into a new CatalogFolders on every call, so what ends up
                // on catalogs.CatalogFolders comes from this archive alone.
                CatalogFolders folders = new CatalogFolders();
                string scriptName = "";
                string currentFolder = "";
                string currentFolderLast = "";
                Script scr = null;
                Ispac ispc = null;
                if (folders == null)
                {
                    folders = new CatalogFolders();
                }
                // folder carries over between entries: the .folder.sql branch reuses it while
                // consecutive such entries share a top-level folder.
                CatalogFolderFile folder = null;
                //Could do a bulk copy on these if speed becomes an issue.  Possibly load the database and table into a dataset and use that to bulk copy in the one thousand or so rows would take a fraction of a second to bulk copy them in
                using (FileStream zipToOpen = File.OpenRead(path))
                {
                    using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read))
                    {
                        int intr = -1;
                        // EndsWith("") is true for every name, so every entry is visited,
                        // directory entries included.
                        foreach (ZipArchiveEntry e in archive.Entries.Where(e => e.Name.EndsWith("")))
                        {
                            // Example: entry "Sales/1_Sales.folder.sql" gives scriptName
                            // "Sales\1_Sales.folder.sql", currentFolder "Sales" and scriptName2
                            // "1_Sales.folder.sql".
                            scriptName = e.FullName.Replace("/", "\\");
                            int startfolder = 0;
                            int endlocation = scriptName.IndexOf("\\");
                            // An entry with no backslash is its own folder: "setup.sql" gives
                            // currentFolder "setup.sql", and scriptName2 stays "setup.sql" because
                            // "setup.sql\" does not occur in it.
                            if (endlocation == -1)
                            { endlocation = scriptName.Length; }
                            currentFolder = scriptName.Substring(startfolder, endlocation);
                            string fileFolderName = currentFolder + "\\";
                            string scriptName2 = scriptName.Replace(fileFolderName, "");

                            // Only entries ending in ".folder.sql" can become a folder's
                            // FolderScript; all other entries take the else branch.
                            if (scriptName2.EndsWith(".folder.sql"))
                            {
                                // The lookup is skipped when the previous .folder.sql entry had
                                // the same top-level folder.
                                if (currentFolderLast != currentFolder)
                                {
                                    folder = CatalogFolders.getFolder(currentFolder, folders);//this should hopefully speed the process up.
                                    if (folder == null)
                                    {
                                        folder = new CatalogFolderFile(currentFolder);
                                        folders.Add(folder);
                                    }
                                }
                                currentFolderLast = currentFolder;
                                // Requires an underscore after the first character, so a name like
                                // "_x.folder.sql" is ignored.
                                if (scriptName2.IndexOf("_") > 0)
                                {
                                    int startLocation = 0;//the beginning of the index
                                    int endLocation = e.FullName.IndexOf("_");
                                    // intr is only checked for success, its value is unused.
                                    bool isInt = int.TryParse(scriptName2.Substring(startLocation, scriptName2.IndexOf("_")), out intr);//gets your index
                                    // Example: "1_Sales.folder.sql" parses "1", starts with "1_"
                                    // and ends in ".sql", so it is kept; "2_Sales.folder.sql"
                                    // parses too but is not added anywhere.
                                    if (isInt && scriptName2.StartsWith("1_") && scriptName2.EndsWith(".sql"))//this should ensure that only the files needed are in the object.
                                    {
                                        //1_script2.sql
                                        string currentFolderToPass = currentFolder;
                                        // When the folder's Name equals the entry's top-level
                                        // folder, the script goes into Scripts and is also
                                        // recorded as FolderScript with its ScriptName; otherwise
                                        // it is added as a plain script named by its full relative
                                        // path.
                                        if (folder.Name == currentFolderToPass)
                                        {
                                            scr = new Script(scriptName2);
                                            scr.Folder = folder;
                                            // Path joins the extraction folder and the backslashed
                                            // entry path, e.g. "C:\Temp\Pkg\" +
                                            // "Sales\1_Sales.folder.sql".
                                            scr.Path = fPath + scriptName;
                                            folder.Scripts.Add(scr);
                                            folder.FolderScript = scr;
                                            folder.ScriptName = scriptName2;
                                            //we don't need to actually add a one part script to the folder list.  
                                        }
                                        else
                                        {
                                            if (e.FullName.EndsWith(".sql"))
                                            {
                                                scr = new Script(scriptName, folder, fPath + scriptName);//this can create a massive memory footprint if were not careful but i think it needs to be done.
                                                folder.Scripts.Add(scr);
                                            }
                                        }
                                        currentFolderToPass = "";
                                    }
                                }
                            }
                            else
                            {
                                // Every entry that is not a .folder.sql resolves its folder
                                // afresh, so a directory entry such as "Sales/" also registers the
                                // folder, with an empty scriptName2 and no script.
                                folder = CatalogFolders.getFolder(currentFolder, folders);//this should hopefully speed the process up.
                                if (folder == null)
                                {
                                    folder = new CatalogFolderFile(currentFolder);
                                    folders.Add(folder);
                                }
                                // Scripts here are named without the folder prefix, while Path
                                // keeps the full relative path.
                                if (scriptName2.EndsWith(".sql"))
                                {
                                    scr = new Script(scriptName2, folder, fPath + scriptName);
                                    folder.Scripts.Add(scr);
                                }
                                if (e.FullName.EndsWith(".ispac"))
                                {
                                    // The project name is the text between the last "[" and
                                    // "].ispac": "Sales\Load [LoadProj].ispac" gives "LoadProj";
                                    // without "[" the whole relative path is kept, minus any
                                    // "].ispac".
                                    string nameT = scriptName.Substring(scriptName.LastIndexOf("[") + 1).Replace("].ispac", "");
                                    ispc = new Ispac(scriptName2, folder, fPath + scriptName, nameT);
                                    folder.Ispacs.Add(ispc);
                                }
                            }

                        }
                    }
                }
                // Assigned only after the whole archive is read; if an exception is thrown above,
                // the CatalogFile has already been added to catalogs but no folders are assigned.
                catalogs.CatalogFolders = folders;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return catalogs;
        }
        /// <summary>
        /// Adds every file entry of the zip to folders by top-level folder, turning only .sql files
        /// into Scripts; there is no .folder.sql or "1_" handling and .ispac files get no Ispac,
        /// though their folder is still created.
        /// </summary>
        internal static CatalogFolders returnFrameworkFolders(string path, CatalogFolders folders)
        {
            try
            {
                string fPath = decompressZipFile(path);
                if (folders == null)
                {
                    folders = new CatalogFolders();
                }
                CatalogFolderFile folder = null;
                //Could do a bulk copy on these if speed becomes an issue.  Possibly load the database and table into a dataset and use that to bulk copy in the one thousand or so rows would take a fraction of a second to bulk copy them in
                using (FileStream zipToOpen = File.OpenRead(path))
                {
                    using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read))
                    {
                        foreach (ZipArchiveEntry e in archive.Entries)
                        {

                            string scriptName = e.FullName.Replace("/", "\\");
                            // Directory entries have an empty Name and are skipped, so they create
                            // no folder here.
                            if (!string.IsNullOrEmpty(e.Name))
                            {
                                int endlocation = scriptName.IndexOf("\\");

                                string currentFolder;
                                string scriptFileName;
                                // Example: "Core/Tables/t.sql" gives folder "Core" and file name
                                // "Tables\t.sql"; a root entry "init.sql" serves as both folder
                                // and file name.
                                if (endlocation > 0)
                                {
                                    currentFolder = scriptName.Substring(0, endlocation);
                                    scriptFileName = scriptName.Substring(endlocation + 1);
                                }
                                else
                                {
                                    currentFolder = scriptName;
                                    scriptFileName = scriptName;
                                }
                                // The folder from getFolder is used when non-null, including
                                // folders passed in by the caller; a new one is created and added
                                // only when it returns null.
                                folder = CatalogFolders.getFolder(currentFolder, folders);//this should hopefully speed the process up.
                                if (folder == null)
                                {
                                    folder = new CatalogFolderFile(currentFolder);
                                    folders.Add(folder);
                                }
                                // e.Name is the last path segment, so the test looks at the file
                                // itself; Path uses the full relative path under the extraction
                                // folder.
                                if (e.Name.EndsWith(".sql"))
                                {
                                    Script scr = new Script(scriptFileName, folder, fPath + scriptName);
                                    folder.Scripts.Add(scr);
                                }

                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return folders;
        }

        /// <summary>
        /// Puts the zip's numbered entries under one folder named after the zip file and returns
        /// folders; that folder is created and added at the start of every call.
        /// </summary>
        internal static CatalogFolders returnFolders(string path, CatalogFolders folders)
        {
            try
            {
                // The extension is whatever follows the last dot, so "Deploy.v2.zip" gives fExt
                // "zip" and zipFileName "Deploy.v2".
                string fExt = path.Substring(path.LastIndexOf(".") + 1);
                string fPath = decompressZipFile(path);
                string zipFileName = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1).Replace("." + fExt, "");
                if (folders == null)
                {
                    folders = new CatalogFolders();
                }
                CatalogFolderFile folder = new CatalogFolderFile(zipFileName);
                folders.Add(folder);
                using (FileStream zipToOpen = File.OpenRead(path))
                {
                    using (ZipArchive archive = new ZipArchive(zipToOpen, ZipArchiveMode.Read))
                    {
                        int intr = -1;
                        foreach (ZipArchiveEntry e in archive.Entries)
                        {
                            // Only entries whose full path starts with an integer and an
                            // underscore are used: "2_Load.sql" passes, while "Sub/2_Load.sql" and
                            // "readme.txt" are skipped.
                            if (e.FullName.IndexOf("_") > 0 && int.TryParse(e.FullName.Substring(0, e.FullName.IndexOf("_")), out intr))
                            {
                                string scriptName = e.FullName.Replace("/", "\\");

                                Script scr = null;
                                Ispac ispc = null;
                                // Example with zip "Pkg": "1_Pkg.sql" yields "Pkg", the text after
                                // the last underscore up to the first dot, and if that equals
                                // folder.Name it becomes FolderScript; "1_Other.sql" is added as a
                                // plain script.
                                if (e.FullName.StartsWith("1_") && e.FullName.EndsWith(".sql"))
                                {
                                    //1_script2.sql
                                    string indexof = scriptName.Substring(scriptName.LastIndexOf("_") + 1);
                                    indexof = indexof.Substring(0, indexof.IndexOf("."));
                                    if (folder.Name == indexof)
                                    {
                                        scr = new Script(scriptName);
                                        scr.Folder = folder;
                                        scr.Path = fPath + scriptName;
                                        folder.Scripts.Add(scr);
                                        folder.FolderScript = scr;
                                        folder.ScriptName = scriptName;
                                        //we don't need to actually add a one part script to the folder list.  
                                    }
                                    else
                                    {
                                        if (e.FullName.EndsWith(".sql"))
                                        {
                                            scr = new Script(scriptName, folder, fPath + scriptName);
                                            folder.Scripts.Add(scr);
                                        }
                                    }
                                }
                                else
                                {
                                    // Entries not matching "1_*.sql" fetch the zip-named folder
                                    // through getFolder, creating and adding one only if it
                                    // returns null.
                                    folder = CatalogFolders.getFolder(zipFileName, folders);
                                    if (folder == null)
                                    {
                                        folder = new CatalogFolderFile(zipFileName);
                                        folders.Add(folder);
                                    }
                                    if (e.FullName.EndsWith(".sql"))
                                    {
                                        scr = new Script(scriptName, folder, fPath + scriptName);
                                        folder.Scripts.Add(scr);
                                    }
                                    if (e.FullName.EndsWith(".ispac"))
                                    {
                                        // Same bracket rule as returnCatalogs, but the Ispac keeps
                                        // the full relative path as its Name.
                                        string nameT = scriptName.Substring(scriptName.LastIndexOf("[") + 1).Replace("].ispac", "");
                                        ispc = new Ispac(scriptName, folder, fPath + scriptName, nameT);//this can create a massive memory footprint if were not careful but i think it needs to be done.

                                        folder.Ispacs.Add(ispc);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return folders;
        }


        /// <summary>
        /// Extracts the zip at path into a folder under the system temp path named after the zip
        /// and returns that folder with a trailing backslash. Example: "D:\drop\Pkg.zip" with temp
        /// path "C:\Temp\" gives "C:\Temp\Pkg\".
        /// </summary>
        internal static string decompressZipFile(string path)
        {
            string tempfile = string.Empty;
            try
            {
                tempfile = System.IO.Path.GetTempPath();
                // A trailing separator is needed so the zip name is appended as a child folder
                // rather than glued onto the last segment.
                if (!tempfile.EndsWith(@"\"))
                { tempfile = tempfile + @"\"; }

                string fileExtension = path.Substring(path.LastIndexOf(".") + 1);
                string zipFileName = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1).Replace("." + fileExtension, "");
                tempfile = tempfile + zipFileName;
                if (!tempfile.EndsWith(@"\"))
                { tempfile = tempfile + @"\"; }

                // An earlier extraction of a same-named zip is emptied and removed first;
                // ExtractToDirectory without overwrite throws if a file it writes already exists,
                // and stale files would otherwise stay beside the new ones.
                if (Directory.Exists(tempfile))
                {
                    ClearDirectory(tempfile);
                    DirectoryInfo di = new DirectoryInfo(tempfile);
                    // Non-recursive Delete, which succeeds only because ClearDirectory has already
                    // emptied the folder.
                    di.Delete();
                }

                // Creates the destination folder and every subfolder the entries need.
                ZipFile.ExtractToDirectory(path, tempfile);
            }
            catch (Exception)
            {
                throw;
            }
            return tempfile;
        }

        /// <summary>
        /// Empties path but keeps the folder itself: deletes its files, then hands each subfolder
        /// to ClearDirectoryDirectories, which removes it.
        /// </summary>
        internal static void ClearDirectory(string path)
        {
            if (directoryHasFiles(path))
            {
                ClearDirectoryFiles(path);
            }
            if (directoryHasDirectories(path))
            {
                DirectoryInfo directory = new DirectoryInfo(path);
                foreach (DirectoryInfo subDirectory in directory.EnumerateDirectories())
                {
                    ClearDirectoryDirectories(subDirectory.FullName);
                }
            }
        }
        /// <summary>
        /// Removes the folder at path with everything in it: files first, then a recursion into
        /// subfolders that have their own subfolders, and finally a recursive Delete of whatever
        /// remains.
        /// </summary>
        internal static void ClearDirectoryDirectories(string path)
        {
            if (directoryHasFiles(path))
            {
                ClearDirectoryFiles(path);
            }
            DirectoryInfo directory = new DirectoryInfo(path);
            if (directoryHasDirectories(path))
            {
                foreach (DirectoryInfo subDirectory in directory.EnumerateDirectories())
                {
                    if (directoryHasDirectories(subDirectory.FullName))
                    {
                        ClearDirectoryDirectories(subDirectory.FullName);
                    }
                }
            }
            // Delete(true) removes any remaining files and subfolders, so this call alone would
            // empty and remove path.
            directory.Delete(true);
        }
        /// <summary>
        /// Deletes only the files directly in path; subfolders and their contents are left.
        /// </summary>
        internal static void ClearDirectoryFiles(string path)
        {
            DirectoryInfo directory = new DirectoryInfo(path);
            foreach (FileInfo file in directory.EnumerateFiles())
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Stops at the first file found, so a large folder is not listed in full.
        /// </summary>
        internal static bool directoryHasFiles(string path)
        {
            bool hasFiles = false;
            DirectoryInfo directory = new DirectoryInfo(path);
            foreach (FileInfo file in directory.EnumerateFiles())
            {
                hasFiles = true;
                break;
            }
            return hasFiles;
        }

        /// <summary>
        /// Same early exit as directoryHasFiles, applied to subfolders.
        /// </summary>
        internal static bool directoryHasDirectories(string path)
        {
            bool hasDirectories = false;
            DirectoryInfo directory = new DirectoryInfo(path);
            foreach (DirectoryInfo subDirectory in directory.EnumerateDirectories())
            {
                hasDirectories = true;
                break;
            }
            return hasDirectories;
        }
    }
}
