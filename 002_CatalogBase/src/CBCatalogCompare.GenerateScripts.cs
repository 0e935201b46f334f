/*
 * Turns a catalog folder held by a CBServer into script files on disk. It can write the full set
 * and pack it into a .sccpac archive, write only the pieces that comparison marked unmatched, or
 * export a single project's bytes. Each method finds the CBFolder whose Path equals the folder
 * part of sourcePath plus a trailing backslash, then lets that folder and its projects, references
 * and environments write their own scripts. The class fields method, msg, level, eventtype, klm
 * and sourceClass serve as shared scratch state for logging, so each call overwrites what the
 * previous one left. Informational messages are written only when opt.LogDepth reaches
 * LOG_DEPTH_1, while warnings and errors are always written. Failures are logged and rethrown as a
 * plain Exception naming the class and method, except an access-denied error on the archive, which
 * the two full-script methods return as a string.
 */
using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using System.Data;
using System.IO;
using System.Data.Common;

using ALog;
using DILMLicense;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.AccessControl;


namespace CatalogBase

{
    partial class CBCatalogCompare
    {
        /// <summary>
        /// Writes every script for the folder named by sourcePath under
        /// targetPath\targetDir\targetSubDir\ and, unless Opt.DontZipScripts is set, packs that
        /// directory into an archive. It returns an empty string on success, when the folder is
        /// missing or when zipping is skipped. It returns the exception text only when writing the
        /// archive was denied.
        /// </summary>
        public string GenerateCatPac(string sourcePath, string targetPath, string targetDir, string targetSubDir, int index, CBServer sourceServer, CBScriptDetail scriptDetail)
        {
            // These are shared fields, so each must be set before a KLogMessage is built from it.
            // Later log calls reuse whatever value was assigned last.
            method = "GenerateCatPac";
            msg = "Starting for ";
            eventtype = KLogMessage.EventType.ALG_CONSOLE_MSG;
            level = KLogMessage.LevelType.LOG_INFO;
            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            // Stays empty unless the access-denied branch of the zip step fills it, and is the
            // method's return value.
            string accessDeniedBytesScript = "";
            try
            {
                // The server's connection is opened only if it is not already open. It is not
                // closed here, so its state carries over to the caller.
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                if (sourceConnection.State != ConnectionState.Open)
                {
                    sourceConnection.Open();
                }
                // A backslash is added to the parsed folder part, so the lookup needs Path to
                // match including that trailing separator. When nothing matches, folder is null
                // and only a warning is logged.
                string folderpath = CBUtil.parsePath(sourcePath, "folder") + @"\";
                
                CBFolder folder = sourceServer.CBIS.Catalog.Folders.Find(f => f.Path == folderpath);
                // Joins the three parts with one separator each. For example, targetPath "D:\out",
                // targetDir "Cat" and targetSubDir "Dev" give "D:\out\Cat\Dev\".
                string tgtDir = targetPath;
                if (!tgtDir.EndsWith(@"\"))
                    tgtDir += @"\";
                tgtDir = tgtDir + targetDir + @"\";

                if (!tgtDir.EndsWith(@"\"))
                    tgtDir += @"\";
                tgtDir = tgtDir + targetSubDir + @"\";

                if (folder != null)
                {
                    // The folder writes its scripts into tgtDir over the open connection. The zip
                    // step below packs whatever this call left in that directory.
                    folder.generateScripts(tgtDir, sourceConnection);

                    if (!Opt.DontZipScripts)
                    {
                        // Dropping the last character and adding the separator back leaves sccDir
                        // equal to tgtDir, e.g. "D:\out\Cat\Dev\". This is the directory whose
                        // contents go into the archive.
                        string sccDir = tgtDir.Substring(0, tgtDir.Length - 1);
                        if (!sccDir.EndsWith(@"\"))
                            sccDir = sccDir + @"\";

                        // The archive goes to opt.SccPacFileFolder when it is non-empty, otherwise
                        // to targetPath, followed by targetDir but not targetSubDir. With the
                        // values above and no SccPacFileFolder this gives "D:\out\Cat\", one level
                        // above the scripts being packed.
                        string zipTargetPath = opt.SccPacFileFolder != "" ? opt.SccPacFileFolder : targetPath;
                        if (!zipTargetPath.EndsWith(@"\"))
                            zipTargetPath = zipTargetPath + @"\";
                        zipTargetPath = zipTargetPath + targetDir;
                        if (!zipTargetPath.EndsWith(@"\"))
                            zipTargetPath = zipTargetPath + @"\";
                        if (!zipTargetPath.EndsWith(@"\"))
                            zipTargetPath = zipTargetPath + @"\";

                        // The archive directory is recorded before zipping is tried, so
                        // scriptDetail holds it even when zipping then fails.
                        scriptDetail.catalogFolderZipPath = zipTargetPath;

                        // assigning the name of the folder to be zipped
                        string catZipFileName = string.Empty;
                        try
                        {
                            msg = "Attempting to zip " + sccDir + " folder to " + zipTargetPath + folder.FileSafeName + ".sccpac";
                            eventtype = KLogMessage.EventType.ALG_CONSOLE_MSG;
                            level = KLogMessage.LevelType.LOG_INFO;
                            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }

                            // The archive name is the folder's FileSafeName plus ".sccpac", e.g.
                            // "Sales" becomes "Sales.sccpac" inside zipTargetPath.
                            catZipFileName = folder.FileSafeName + ".sccpac";
                            // Packing runs only after generateScripts has returned, and any
                            // exception it throws is sorted by the catch below.
                            CBZip.zipFolderContents(sccDir, catZipFileName, zipTargetPath, "sccpac");

                            msg = "Successfully zipped " + sccDir + " to " + sccDir + catZipFileName;
                            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }
                        }
                        catch (Exception e)
                        {
                            // Error messages are written regardless of LogDepth. This text points
                            // at the permissions on sccDir and becomes the message of the
                            // exception thrown further down.
                            msg = "Error Message: " + e.Message + " - Error zipping " + sccDir + catZipFileName + " Please check permissions on the " + sccDir + " folder";
                            level = KLogMessage.LevelType.LOG_ERROR;
                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                            // An access-denied failure on the archive file is only logged, and its
                            // message is handed back to the caller instead of stopping the run.
                            // The match needs the exact text "Access to the path
                            // '<zipTargetPath><name>.sccpac' is denied.", so any other wording or path is
                            // rethrown.
                            if (e.Message.Contains(@"Access to the path '" + zipTargetPath + catZipFileName + @"' is denied."))
                            {
                                accessDeniedBytesScript = e.Message;
                            }
                            else
                            {
                                // Any other zip failure is wrapped and rethrown. The outer catch
                                // then logs it a second time and wraps it again with the class and
                                // method name.
                                throw new Exception(msg);
                            }
                        }
                    }
                    else
                    {
                        // With DontZipScripts set, the scripts stay as loose files and
                        // scriptDetail.catalogFolderZipPath is not assigned.
                        msg = "DontZipScripts option is set to true";
                        eventtype = KLogMessage.EventType.ALG_CONSOLE_MSG;
                        level = KLogMessage.LevelType.LOG_INFO;
                        if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
                        {
                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                        }
                    }
                }
                else
                {
                    // A missing folder is not treated as an error. It is logged as a warning,
                    // nothing is written, and the method still returns an empty string.
                    msg = folderpath + " could not find a folder.";
                    level = KLogMessage.LevelType.LOG_WARN;
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
            catch (Exception e)
            {
                // Besides resetting method, this assigns the shared sourceClass field, so later
                // messages from this instance carry this class name as well.
                method = "GenerateCatPac";
                

                sourceClass = "CBCatalogCompare";
                // The rethrown message has the form "CBCatalogCompare.GenerateCatPac\nError
                // Message: <inner>". When the failure came from the zip step, <inner> already
                // holds that step's own wrapped message.
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.LOG_ERROR;
                eventtype = KLogMessage.EventType.ALG_ERROR;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // The completion message reuses the level and eventtype last assigned. After the
            // missing-folder branch it is therefore logged at warning level, and only when
            // LogDepth allows.
            msg = "Completed";
            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // Empty in every outcome except the access-denied archive case. All other failures
            // leave through an exception instead.
            return accessDeniedBytesScript;
        }


        /// <summary>
        /// Works like GenerateCatPac in path building, script generation, zipping and return value.
        /// The differences are that it may first empty the target directories, and that its
        /// starting message names the server, CBIS and catalog.
        /// </summary>
        public string GenerateAllFolderScripts(string sourcePath, string targetPath, string targetDir, string targetSubDir, int index, CBServer sourceServer, CBScriptDetail scriptDetail, string applicationName)
        {
            // The label takes the form {server.CBIS.catalog}, built from the three Name
            // properties, and is used only in the starting message.
            string iscon = "{" + sourceServer.Name + "." + sourceServer.CBIS.Name + "." + sourceServer.CBIS.Catalog.Name + "}";

            method = "GenerateAllFolderScripts";
            msg = "Starting for " + iscon;
            eventtype = KLogMessage.EventType.ALG_CONSOLE_MSG;
            level = KLogMessage.LevelType.LOG_INFO;
            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            string accessDeniedBytesScript = "";
            try
            {
                // check whether or not to clear target directory
                if (opt.ClearScriptTargetDirectory)
                {
                    // Clearing runs before the connection is opened or the folder is looked up.
                    // Old output is therefore removed even when the folder turns out to be missing
                    // and nothing new is written.
                    CBUtil.clearTargetPath(targetPath, targetDir, targetSubDir, opt.SccPacFileFolder, applicationName);
                }

                // generate scripts
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                if (sourceConnection.State != ConnectionState.Open)
                {
                    sourceConnection.Open();
                }
                // Same lookup rule as in GenerateCatPac: Path must match the parsed folder part
                // plus a trailing backslash.
                string folderpath = CBUtil.parsePath(sourcePath, "folder") + @"\";

                CBFolder folder = sourceServer.CBIS.Catalog.Folders.Find(f => f.Path == folderpath);
                string tgtDir = targetPath;
                if (!tgtDir.EndsWith(@"\"))
                    tgtDir += @"\";
                tgtDir = tgtDir + targetDir + @"\";

                if (!tgtDir.EndsWith(@"\"))
                    tgtDir += @"\";
                tgtDir = tgtDir + targetSubDir + @"\";

                if (folder != null)
                {
                    // Scripts must be fully written here before the archive step reads the
                    // directory.
                    folder.generateScripts(tgtDir, sourceConnection);

                    if (!Opt.DontZipScripts)
                    {
                        // As in GenerateCatPac, sccDir ends up equal to tgtDir and names the
                        // directory that is packed.
                        string sccDir = tgtDir.Substring(0, tgtDir.Length - 1);
                        if (!sccDir.EndsWith(@"\"))
                            sccDir = sccDir + @"\";

                        // targetSubDir is left out of the archive directory. Calls that differ
                        // only in targetSubDir therefore place their archives side by side under
                        // the same targetDir.
                        string zipTargetPath = opt.SccPacFileFolder != "" ? opt.SccPacFileFolder : targetPath;
                        if (!zipTargetPath.EndsWith(@"\"))
                            zipTargetPath = zipTargetPath + @"\";
                        zipTargetPath = zipTargetPath + targetDir;
                        if (!zipTargetPath.EndsWith(@"\"))
                            zipTargetPath = zipTargetPath + @"\";
                        if (!zipTargetPath.EndsWith(@"\"))
                            zipTargetPath = zipTargetPath + @"\";

                        // Recorded before packing, so the caller sees this directory even when the
                        // archive could not be written.
                        scriptDetail.catalogFolderZipPath = zipTargetPath;

                        // assigning the name of the folder to be zipped
                        string catZipFileName = string.Empty;
                        try
                        {
                            msg = "Attempting to zip " + sccDir + " folder to " + zipTargetPath + folder.FileSafeName + ".sccpac";
                            eventtype = KLogMessage.EventType.ALG_CONSOLE_MSG;
                            level = KLogMessage.LevelType.LOG_INFO;
                            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }

                            catZipFileName = folder.FileSafeName + ".sccpac";
                            CBZip.zipFolderContents(sccDir, catZipFileName, zipTargetPath, "sccpac");

                            msg = "Successfully zipped " + sccDir + " to " + sccDir + catZipFileName;
                            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }
                        }
                        catch (Exception e)
                        {
                            // Logged at error level regardless of LogDepth, before deciding
                            // whether to return or rethrow.
                            msg = "Error Message: " + e.Message + " - Error zipping " + sccDir + catZipFileName + " Please check permissions on the " + sccDir + " folder";
                            level = KLogMessage.LevelType.LOG_ERROR;
                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                            // The exact-text match depends on zipTargetPath and catZipFileName
                            // being spelled as they appear in the exception. Changing how either
                            // is built changes which failures are returned instead of thrown.
                            if (e.Message.Contains(@"Access to the path '" + zipTargetPath + catZipFileName + @"' is denied."))
                            {
                                accessDeniedBytesScript = e.Message;
                            }
                            else
                            {
                                // The wrapped failure is caught again by the outer catch, which
                                // logs it once more and adds the class and method prefix.
                                throw new Exception(msg);
                            }
                        }
                    }
                    else
                    {
                        msg = "DontZipScripts option is set to true";
                        eventtype = KLogMessage.EventType.ALG_CONSOLE_MSG;
                        level = KLogMessage.LevelType.LOG_INFO;
                        if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
                        {
                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                        }
                    }
                }
                else
                {
                    // Warnings are written regardless of LogDepth. Execution then falls through to
                    // the completion log and an empty return.
                    msg = folderpath + " could not find a folder.";
                    level = KLogMessage.LevelType.LOG_WARN;
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
            catch (Exception e)
            {
                // Also resets the shared sourceClass field, which later messages from this
                // instance reuse.
                method = "GenerateAllFolderScripts";
                sourceClass = "CBCatalogCompare";
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.LOG_ERROR;
                eventtype = KLogMessage.EventType.ALG_ERROR;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // Uses the level and eventtype left by the last branch taken, and is written only when
            // LogDepth allows.
            msg = "Completed";
            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return accessDeniedBytesScript;
        }

        /// <summary>
        /// Writes scripts into targetPath only for objects in the sourcePath folder that comparison
        /// marked unmatched. It exports a project's bytes when its changes go beyond literal
        /// parameters and references. A missing folder ends the call early after a warning.
        /// </summary>
        public void GenerateAllFolderDiffScripts(string sourcePath, string targetPath, int index, CBServer sourceServer)
        {
            method = "GenerateAllFolderDiffScripts";
            msg = "Starting";
            eventtype = KLogMessage.EventType.ALG_CONSOLE_MSG;
            level = KLogMessage.LevelType.LOG_INFO;
            // The starting message is built even when LogDepth keeps it from being written. klm2
            // is later reused for the completion message.
            KLogMessage klm2 = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
            {
                klog.writeOneLog(klm2, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                if (sourceConnection.State != ConnectionState.Open)
                {
                    sourceConnection.Open();
                }

                // Folder lookup with the same trailing-backslash rule as the other methods.
                string folderpath = CBUtil.parsePath(sourcePath, "folder") + @"\";

                CBFolder folder = sourceServer.CBIS.Catalog.Folders.Find(f => f.Path == folderpath);
                if (folder == null)
                {
                    msg = folderpath + " could not find a folder.";
                    level = KLogMessage.LevelType.LOG_WARN;
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                    // Returning here skips the completion log at the end of the method.
                    return;
                }
                // An unmatched folder is scripted first, so its script is written before any
                // project, reference or environment script.
                if (!folder.Comparison.Matched)
                {
                    folder.generateScript(targetPath, "");
                    CBUtil.writeScript(folder.Script);
                }
                if (folder.Projects != null && folder.Projects.Count > 0)
                {
                    foreach (CBProject project in folder.Projects)
                    {
                        // For each project, exportISPAC gathers every change that needs the
                        // project's bytes, and createProjLiterals gathers unmatched literal
                        // project parameters. Both are acted on only after all packages,
                        // parameters and references of the project have been checked.
                        bool exportISPAC = false;
                        bool createProjLiterals = false;
                        if (!project.Comparison.Matched)
                        {
                            exportISPAC = true;
                        }
                        if (project.Packages != null && project.Packages.Count > 0)
                        {
                            foreach (CBPackage package in project.Packages)
                            {
                                bool createPkgLiterals = false;
                                // An unmatched package, or any unmatched property of it, forces a
                                // byte export of the whole project.
                                if (!package.Comparison.Matched)
                                {
                                    exportISPAC = true;
                                }
                                if (package.PackageProperties != null && package.PackageProperties.Count > 0)
                                {
                                    foreach (CBPackageProperty prop in package.PackageProperties)
                                    {
                                        if (!prop.Comparison.Matched)
                                        {
                                            exportISPAC = true;
                                        }
                                    }
                                }
                                if (package.Parameters != null && package.Parameters.Count > 0)
                                {
                                    foreach (CBParameter par in package.Parameters)
                                    {
                                        if (!par.Comparison.Matched)
                                        {
                                            // Unmatched Literal parameters lead to a literals
                                            // script, Referenced ones produce nothing here, and
                                            // any other value state forces a byte export. For
                                            // example, a matched package with one unmatched
                                            // Literal and one unmatched Referenced parameter
                                            // yields only the package literals script.
                                            switch (par.ValueState)
                                            {
                                                case CBParameter.ParameterValueState.Literal:
                                                    createPkgLiterals = true;
                                                    break;
                                                case CBParameter.ParameterValueState.Referenced:
                                                    break;
                                                default:
                                                    exportISPAC = true;
                                                    break;
                                            }
                                        }
                                    }
                                }
                                if (package.References != null && package.References.Count > 0)
                                {
                                    // Only package-scoped references are handled inside the
                                    // package loop. Project-scoped ones are filtered separately
                                    // after it.
                                    foreach (CBReference reference in package.References.Where(pkgrf => pkgrf.ReferenceScope == CBReference.EnumReferenceScope.Package))
                                    {
                                        bool createRefMappings = false;
                                        // A reference is rescripted when the reference itself or
                                        // any of its mappings is unmatched.
                                        if (!reference.Comparison.Matched)
                                        {
                                            createRefMappings = true;
                                        }
                                        if (reference.ReferenceMappings != null && reference.ReferenceMappings.Count > 0)
                                        {
                                            foreach (CBReferenceMapping refmap in reference.ReferenceMappings)
                                            {
                                                if (!refmap.Comparison.Matched)
                                                {
                                                    createRefMappings = true;
                                                }
                                            }
                                        }
                                        // Broken references are never scripted, even when they or
                                        // their mappings differ.
                                        if (createRefMappings && !reference.Broken)
                                        {
                                            reference.generateScript(targetPath);
                                            CBUtil.writeScript(reference.Script);
                                        }


                                    }
                                }
                                // The literals script is written once per package, after all of
                                // that package's parameters have been checked.
                                if (createPkgLiterals)
                                {
                                    package.generatePackageParameterLiteralsDiffScript(targetPath, false);
                                    CBUtil.writeScript(package.Script);
                                    createProjLiterals = false;
                                }
                            }
                        }
                        // Project parameters follow the same three-way rule as package parameters,
                        // but they feed createProjLiterals.
                        if (project.Parameters != null && project.Parameters.Count > 0)
                        {
                            foreach (CBParameter par in project.Parameters)
                            {
                                if (!par.Comparison.Matched)
                                {
                                    switch (par.ValueState)
                                    {
                                        case CBParameter.ParameterValueState.Literal:
                                            createProjLiterals = true;
                                            break;
                                        case CBParameter.ParameterValueState.Referenced:
                                            break;
                                        default:
                                            exportISPAC = true;
                                            break;
                                    }
                                }
                            }
                        }
                        if (project.References != null && project.References.Count > 0)
                        {
                            foreach (CBReference reference in project.References.Where(prjrf => prjrf.ReferenceScope == CBReference.EnumReferenceScope.Project))
                            {
                                bool createRefMappings = false;
                                // Here the reference's own mismatch counts only when it is not
                                // broken. The check further down excludes broken references either
                                // way.
                                if (!reference.Comparison.Matched && !reference.Broken)
                                {
                                    createRefMappings = true;
                                }
                                if (reference.ReferenceMappings != null && reference.ReferenceMappings.Count > 0)
                                {
                                    foreach (CBReferenceMapping refmap in reference.ReferenceMappings)
                                    {
                                        if (!refmap.Comparison.Matched)
                                        {
                                            createRefMappings = true;
                                        }
                                    }
                                }
                                if (createRefMappings && !reference.Broken)
                                {
                                    reference.generateScript(targetPath);
                                    CBUtil.writeScript(reference.Script);
                                }
                            }
                        }
                        // The byte export runs before the project literals script, so a project
                        // that needs both has its bytes written first.
                        if (exportISPAC)
                        {
                            project.exportProjectBytes(targetPath, sourceConnection);
                            exportISPAC = false;
                        }
                        // The project literals script is written at most once per project, only
                        // after every project parameter has been checked.
                        if (createProjLiterals)
                        {
                            project.generateProjectParameterLiteralsDiffScript(targetPath, false);
                            CBUtil.writeScript(project.Script);
                            createProjLiterals = false;
                        }
                    }
                }
                if (folder.Environments != null && folder.Environments.Count > 0)
                {
                    // Only unmatched environments and those with some mismatch are visited. A
                    // wholly unmatched environment is scripted once, while a matched one is
                    // rescripted for each unmatched variable it holds.
                    foreach (CBEnvironment env in folder.Environments.Where(ev => !ev.Comparison.Matched || ev.Comparison.ContainsMismatch))
                    {
                        // A matched environment whose variables are all matched, or that has none,
                        // gets no script, even though ContainsMismatch let it into this loop.
                        if (!env.Comparison.Matched)
                        {
                            env.generateScript(targetPath, false);
                            CBUtil.writeScript(env.Script);
                        }
                        else if (env.EnvironmentVariables != null && env.EnvironmentVariables.Count > 0)
                        {
                            foreach (CBEnvironmentVariable envvar in env.EnvironmentVariables)
                            {
                                if (!envvar.Comparison.Matched)
                                {
                                    env.generateScript(targetPath, false);
                                    CBUtil.writeScript(env.Script);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Failures from any script or export step above end up here and are rethrown with
                // the class and method prefix.
                method = "GenerateAllFolderDiffScripts";


                sourceClass = "CBCatalogCompare";
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.LOG_ERROR;
                eventtype = KLogMessage.EventType.ALG_ERROR;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // Written through klm2 only when LogDepth allows. The early return for a missing
            // folder never reaches this point.
            msg = "Completed";
            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
            {

                klm2 = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                klog.writeOneLog(klm2, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Exports the bytes of the one project whose Path equals sourcePath, looked up inside the
        /// folder parsed from sourcePath, into targetPath. It returns true whenever it returns
        /// normally. Any failure is logged and rethrown rather than reported as false.
        /// </summary>
        public bool exportISPAC(string sourcePath, string targetPath, CBServer server)
        {
            method = "exportISPAC";
            msg = "Starting";
            eventtype = KLogMessage.EventType.ALG_CONSOLE_MSG;
            level = KLogMessage.LevelType.LOG_INFO;
            KLogMessage klm2 = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
            {
                klog.writeOneLog(klm2, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // Becomes true only after the export call has returned without an exception.
            bool exported = false;

            try
            {
                string folderpath = CBUtil.parsePath(sourcePath, "folder") + @"\";

                // The project is matched on the full sourcePath, while the folder is matched on
                // its parsed folder part. The two lookups are chained with no check between them,
                // so a missing folder or project surfaces through the catch below instead of as a
                // warning.
                CBProject project = server.CBIS.Catalog.Folders.Find(f => f.Path == folderpath).Projects.Find(p => p.Path == sourcePath);
                
                // Unlike the other methods, this one does not open the connection; it is handed on
                // in whatever state the server holds it.
                SqlConnection sourceConnection = server.SqlConnection;
                // CreateDirectory also creates any missing parent directories of targetPath.
                if (!Directory.Exists(targetPath))
                {
                    Directory.CreateDirectory(targetPath);
                }

                project.exportProjectBytes(targetPath, sourceConnection);
                exported = true;
            }
            catch (Exception e)
            {
                method = "exportISPAC";

                sourceClass = "CBCatalogCompare";
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.LOG_ERROR;
                eventtype = KLogMessage.EventType.ALG_ERROR;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // The message has the form "CBCatalogCompare.exportISPAC\nError Message: <inner>".
                throw new Exception(msg);
            }
            msg = "Completed";
            // Built even when LogDepth keeps it from being written, using the level and eventtype
            // last assigned.
            klm2 = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.None);
            if (opt.LogDepth >= KLogMessage.LogDepth.LOG_DEPTH_1)
            {
                klog.writeOneLog(klm2, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return exported;
        }



    }
}
