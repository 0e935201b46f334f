/*
 * Pushes the differences between a source folder and its counterpart on a target server to the
 * target, walking the folder itself, then its environments, then each project with its packages,
 * references and connections, and deploying each item whose Comparison.Matched is false. Source
 * paths become target paths by replacing the source server's Path with the target server's Path.
 * After each deployment, targetServer is replaced by a new returnCBServer result, and the target
 * folder and project are looked up again by path, so later steps search a model that includes what
 * was just deployed. Progress is logged through klog using the shared fields method, msg, level,
 * eventtype and klm, and is also collected into the returned text. Any exception is logged and
 * rethrown as a new Exception carrying the message.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using ALog;
using Microsoft.Data.SqlClient;

namespace CatalogBase
{
    internal partial class CBCatalogCompare
    {

        /// <summary>
        /// Takes the source and target item paths, both server models, the target's index and a
        /// font; the index and font are only forwarded to returnCBServer and deployProject. Returns
        /// a multi-line report in which each step adds "   - message" ended by CR LF, while each
        /// project deployment adds "Deployed name (n)" with no line break, where n marks which of
        /// the three deployment sites ran.
        /// </summary>
        public string DeployFolderDiffs(
            string sourcePath, string targetPath, CBServer sourceServer, CBServer targetServer, int targetServerIndex
            , System.Drawing.Font BaseFont
        )
        {
            // The report grows whatever opt.LogDepth is set to; LogDepth only decides which steps
            // are also written through klog.
            string rtnString = "";

            // method, msg, eventtype, level and klm are class fields shared with other members, so
            // every log step sets them just before building a KLogMessage. level stays Debug for
            // the whole method unless the catch block changes it.
            method = "DeployFolderDiffs";
            msg = "Starting for sourcePath: " + sourcePath + " targetPath: " + targetPath + " sourceServer: "
                + sourceServer.Name + " targetServer: " + targetServer.Name + " targetServerIndex: " + targetServerIndex.ToString();
            eventtype = KLogMessage.EventType.Information;
            level = KLogMessage.LevelType.Debug;
            // The entry log is written only when LogDepth reaches MethodEntryAndExit. The same
            // gate guards most logs below, but the missing-package, environment-folder and
            // environment messages are written whatever the depth is.
            if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }


            try
            {
                // Passed as false to every returnCBServer call in this method.
                bool overWriteChoice = false;
                // These target-side objects are found by path and looked up again after every
                // deployment, because the earlier objects belong to the previous targetServer
                // model.
                CBFolder targetFolder = null;
                CBProject targetProject = null;
                // Slash-separated project paths, rebuilt for each project below and handed to
                // deployProject.
                string oldTargetProjectPath = "";
                string oldSourceProjectPath = "";
                int sourceCatalogVersion = sourceServer.CBIS.Catalog.CatalogVersion;
                int targetCatalogVersion = targetServer.CBIS.Catalog.CatalogVersion;
                // The lower of the two catalog versions, passed to deployProject. For example, a
                // source at 8 and a target at 6 give 6, and equal versions give that version.
                int minVersion = sourceCatalogVersion > targetCatalogVersion
                    ? targetCatalogVersion
                    : sourceCatalogVersion;


                // Each connection is opened only if it is not already open, and neither is closed
                // here, so it stays open after the method returns. All writes to the target go
                // through connTarget.
                SqlConnection connSource = sourceServer.SqlConnection;
                if (connSource.State != ConnectionState.Open)
                {
                    connSource.Open();
                }
                SqlConnection connTarget = targetServer.SqlConnection;
                if (connTarget.State != ConnectionState.Open)
                {
                    connTarget.Open();
                }
                // A trailing backslash is added so that the path has the same form as the Path
                // values stored on catalog folders, which the Find below compares by equality.
                string sourceFolderPath = CBUtil.parsePath(sourcePath, "folder") + "\\";
                // The source folder must exist in the source model. A null result makes the
                // Comparison access just below throw, and that exception ends in the catch block.
                CBFolder sourceFolder = sourceServer.CBIS.Catalog.Folders.Find(dir => dir.Path == sourceFolderPath);
                string targetProjectPath = "";
                string targetPackagePath = "";
                // string.Replace swaps every occurrence of the source server path, not only the
                // prefix. For example, with source Path "SRC\\" and target Path "TGT\\",
                // "SRC\\IS\\SSISDB\\Fin\\" becomes "TGT\\IS\\SSISDB\\Fin\\".
                string targetFolderPath = sourceFolderPath.Replace(sourceServer.Path, targetServer.Path);
                // An unmatched folder is deployed as a whole. The target model is then re-read so
                // that the new folder can be found by its mapped path.
                if (!sourceFolder.Comparison.Matched)
                {
                    method = "DeployFolderDiffs";
                    msg = "Deploying Folder " + sourceFolder.Name + " to target Folder (Path): " + targetFolderPath;
                    rtnString += "   - " + msg + "\r\n";
                    if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                    {
                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                    }
                    sourceFolder.deployFolder(sourceServer, targetServer, sourceFolder);
                    targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                    targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                }
                // The target folder is looked up once more after the optional deployment. It can
                // still be null if the target has no folder at the mapped path, and it is passed
                // as it stands to the environment and project steps.
                targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);


                if (sourceFolder.Environments != null && sourceFolder.Environments.Count > 0)
                {
                    // Declared once for all environments. It is set only for an environment that
                    // is then deployed, and cleared right after that deployment, so each
                    // environment starts the check with it false.
                    bool deployEnvironmentFlag = false;
                    foreach (CBEnvironment sourceEnvironment in sourceFolder.Environments)
                    {

                        if (!sourceEnvironment.Comparison.Matched)
                        {

                            method = "DeployFolderDiffs";
                            msg = "deployEnvironmentFlag = true [!environment.Comparison.Matched] for Environment " + sourceFolder.Name + "\\" + sourceEnvironment.Name;
                            rtnString += "   - " + msg + "\r\n";
                            if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }
                            deployEnvironmentFlag = true;
                        }


                        // Variables are inspected only when the environment itself matched. A
                        // single unmatched variable redeploys the whole environment.
                        if (deployEnvironmentFlag != true
                            && sourceEnvironment.EnvironmentVariables != null
                            && sourceEnvironment.EnvironmentVariables.Count > 0
                        )
                        {
                            foreach (CBEnvironmentVariable variable in sourceEnvironment.EnvironmentVariables)
                            {
                                if (!variable.Comparison.Matched)
                                {

                                    deployEnvironmentFlag = true;
                                }
                            }
                        }

                        if (deployEnvironmentFlag)
                        {


                            method = "DeployFolderDiffs";
                            msg = "Deploying Environment: " + sourceEnvironment.Folder.Name + "\\" + sourceEnvironment.Name + " to target Folder (Path): " + targetFolderPath;
                            rtnString += "   - " + msg + "\r\n";
                            if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }
                            // Writes the environment into the current target folder over the
                            // target connection.
                            sourceEnvironment.deployEnvironment(connTarget, true, targetFolder);


                            // Marks the source environment as matched once it has been pushed, so
                            // the model shows it as deployed.
                            sourceEnvironment.Comparison.Matched = true;

                            // Re-reads the target model so that targetFolder refers to the folder
                            // holding the newly deployed environment.
                            targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                            targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                            deployEnvironmentFlag = false;
                        }
                    }
                }

                if (sourceFolder.Projects != null && sourceFolder.Projects.Count > 0)
                {

                    foreach (CBProject sourceProject in sourceFolder.Projects)
                    {
                        // deployProjectFlag records that the project needs deploying, and
                        // deployProjectFlagDone records that it was deployed in this iteration.
                        // Together they keep the project to at most one successful deployment,
                        // even though three sites check them.
                        bool deployProjectFlag = false;
                        bool deployProjectFlagDone = false;
                        targetProjectPath = "";
                        oldTargetProjectPath = "";
                        oldSourceProjectPath = "";
                        targetProjectPath = sourceProject.Path.Replace(sourceServer.Path, targetServer.Path);
                        // Null-conditional lookups leave targetProject null when the target folder
                        // or the project is absent, instead of throwing.
                        targetProject = targetFolder?.Projects?.Find(proj => proj.Path == targetProjectPath);
                        // Builds the slash form of the catalog path. For example,
                        // targetServer.Path "TGT\\", targetPath "TGT\\IS\\SSISDB\\Fin\\" and
                        // project "Sales" give "/SSISDB/Fin/Projects/Sales/".
                        oldTargetProjectPath = "/SSISDB/" + targetPath.Replace(targetServer.Path + "IS\\SSISDB\\", "").Replace("\\", "/") + "Projects/" + sourceProject.Name + "/";
                        oldSourceProjectPath = "/SSISDB/" + sourcePath.Replace(sourceServer.Path + "IS\\SSISDB\\", "").Replace("\\", "/") + "Projects/" + sourceProject.Name + "/";
                        // A project that is unmatched as a whole is flagged for deployment before
                        // its packages are inspected.
                        if (!sourceProject.Comparison.Matched)
                        {
                            method = "DeployFolderDiffs";
                            msg = "deployProjectFlag = true [!sourceProject.Comparison.Matched] for Project " + sourceFolder.Name + "\\" + sourceProject.Name;
                            rtnString += "   - " + msg + "\r\n";
                            if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }
                            deployProjectFlag = true;
                        }


                        // Starts false for each project. Together with the per-reference flag, it
                        // decides below whether a package reference is deployed.
                        bool deployPackageReference = false;
                        if (sourceProject.Packages != null && sourceProject.Packages.Count > 0)
                        {

                            // A mismatch in any package, or in any of its properties, flags the
                            // whole project, because packages are deployed only as part of their
                            // project.
                            foreach (CBPackage sourcePackage in sourceProject.Packages)
                            {

                                if (!sourcePackage.Comparison.Matched)
                                {
                                    method = "DeployFolderDiffs";
                                    msg = "deployProjectFlag = true [!package.Comparison.Matched] for Package " + sourceFolder.Name + "\\" + sourceProject.Name + "\\" + sourcePackage.Name;
                                    rtnString += "   - " + msg + "\r\n";
                                    if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                                    {
                                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                    }
                                    deployProjectFlag = true;
                                }
                                if (sourcePackage.PackageProperties != null && sourcePackage.PackageProperties.Count > 0)
                                {
                                    foreach (CBPackageProperty extendedProperty in sourcePackage.PackageProperties)
                                    {

                                        if (!extendedProperty.Comparison.Matched)
                                        {
                                            method = "DeployFolderDiffs";
                                            msg = "deployProjectFlag = true [!packageproperty.Comparison.Matched] for Package Property " + sourceFolder.Name + "\\" + sourceProject.Name + "\\" + sourcePackage.Name + "[" + extendedProperty.Name + "]";
                                            rtnString += "   - " + msg + "\r\n";
                                            if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                                            {
                                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                            }
                                            deployProjectFlag = true;
                                        }
                                    }
                                }


                                // Deployment happens right after the first package that leaves the
                                // flag set has been inspected, before later packages are checked.
                                // For example, if packages A (matched) and B (unmatched) belong to
                                // a matched project, nothing happens for A and the project is
                                // deployed during B's pass with tag (0). If deployProject returns
                                // null, the flag stays set, and the reference step and the end of
                                // the project loop try again.
                                if (deployProjectFlag && !deployProjectFlagDone)
                                {
                                    CBProject project = this.deployProject(sourceServer, targetServer, connTarget, targetFolder, sourceProject, targetFolderPath, targetServerIndex, oldSourceProjectPath, oldTargetProjectPath, applicationName, applicationVersion, minVersion, BaseFont);
                                    if (project != null)
                                    {
                                        rtnString += "Deployed " + project.Name + " (0)";
                                        deployProjectFlagDone = true;
                                        deployProjectFlag = false;
                                        // Refreshes the target model and finds the folder and
                                        // project again, so the package lookups below run against
                                        // the freshly deployed project.
                                        targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                                        targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                                        targetProject = targetFolder.Projects.Find(proj => proj.Path == targetProjectPath);
                                    }
                                }


                                targetPackagePath = "";
                                // Mapped package path used to find the matching package inside the
                                // target project.
                                targetPackagePath = sourcePackage.Path.Replace(sourceServer.Path, targetServer.Path);
                                if (sourcePackage.References != null && sourcePackage.References.Count > 0)
                                {
                                    // Only references scoped to the package are considered for
                                    // redeployment here. The later loop over all package
                                    // references handles every scope.
                                    foreach (CBReference sourcePackageReference in sourcePackage.References.Where(pkgrf => pkgrf.ReferenceScope == CBReference.EnumReferenceScope.Package))
                                    {
                                        // Reset for each reference, so one unmatched reference or
                                        // mapping triggers deployment of that reference only.
                                        bool deployPrPackageReference = false;
                                        if (!sourcePackageReference.Comparison.Matched)
                                        {
                                            method = "DeployFolderDiffs";
                                            msg = "deployPrPackageReference = true [!packagereference.Comparison.Matched] for Package Reference " + sourceFolder.Name + "\\" + sourceProject.Name + "\\" + sourcePackage.Name + "\\" + sourcePackageReference.Name;
                                            rtnString += "   - " + msg + "\r\n";
                                            if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                                            {
                                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                            }
                                            deployPrPackageReference = true;
                                        }
                                        if (sourcePackageReference.ReferenceMappings != null && sourcePackageReference.ReferenceMappings.Count > 0)
                                        {
                                            foreach (CBReferenceMapping sourceMapping in sourcePackageReference.ReferenceMappings)
                                            {
                                                if (!sourceMapping.Comparison.Matched)
                                                {

                                                    method = "DeployFolderDiffs";
                                                    msg = "deployPrPackageReference = true [!packagereferencemapping.Comparison.Matched] for Package Reference " + sourceFolder.Name + "\\" + sourceProject.Name + "\\" + sourcePackage.Name + "\\" + sourcePackageReference.Name + "[" + sourceMapping.Name + "]";
                                                    rtnString += "   - " + msg + "\r\n";
                                                    if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                                                    {
                                                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                                    }
                                                    deployPrPackageReference = true;
                                                }
                                            }
                                        }


                                        // Second deployment site, tag (1). It is reached with the
                                        // flag still set only when no earlier site produced a
                                        // project.
                                        if (deployProjectFlag && !deployProjectFlagDone)
                                        {
                                            CBProject project = this.deployProject(sourceServer, targetServer, connTarget, targetFolder, sourceProject, targetFolderPath, targetServerIndex, oldSourceProjectPath, oldTargetProjectPath, applicationName, applicationVersion, minVersion, BaseFont);
                                            if (project != null)
                                            {
                                                rtnString += "Deployed " + project.Name + " (1)";
                                                deployProjectFlagDone = true;
                                                deployProjectFlag = false;
                                                targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                                                targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                                                targetProject = targetFolder.Projects.Find(proj => proj.Path == targetProjectPath);
                                            }
                                        }


                                        // Found in the latest target project, so it is null when
                                        // either the project or the package is missing on the
                                        // target.
                                        CBPackage targetPackage = targetProject?.Packages?.Find(pkg => pkg.Path == targetPackagePath);


                                        // When a reference needs deploying but the target package
                                        // is missing, the case is only logged, and the reference
                                        // is left undeployed.
                                        if ((deployPackageReference || deployPrPackageReference) && targetPackage == null)
                                        {
                                            method = "DeployFolderDiffs";
                                            msg = "deployPackageReference: " + deployPackageReference.ToString() + "deployPrPackageReference: " + deployPrPackageReference.ToString() + "targetPackage == null";
                                            rtnString += "   - " + msg + "\r\n";
                                            level = KLogMessage.LevelType.Debug;
                                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                        }

                                        if ((deployPackageReference || deployPrPackageReference) && targetPackage != null)
                                        {
                                            // The folder holding the reference's environment is
                                            // mapped to the target and deployed first if it is
                                            // absent, because the environment cannot be placed
                                            // without its folder.
                                            string sourcePackageReferenceEnvironmentFolderPath = CBUtil.parsePath(sourcePackageReference.Environment.Folder.Path, "folder") + "\\";
                                            string targetPackageReferenceEnvironmentFolderPath = sourcePackageReferenceEnvironmentFolderPath.Replace(sourceServer.Path, targetServer.Path);
                                            if (targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetPackageReferenceEnvironmentFolderPath) == null)
                                            {

                                                method = "DeployFolderDiffs";
                                                msg = "Deploying the package relative reference environment folder " + sourcePackageReference.Environment.Folder.Name;
                                                rtnString += "   - " + msg + "\r\n";
                                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                                sourcePackageReference.Environment.Folder.deployFolder(sourceServer, targetServer, sourcePackageReference.Environment.Folder);
                                                targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                                                CBFolder targetPackageReferenceEnvironmentFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == sourcePackageReferenceEnvironmentFolderPath);
                                            }


                                            // The target model is re-read whether or not a folder
                                            // was deployed, so that targetFolder matches the
                                            // current targetServer.
                                            targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                                            targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                                            string targetPath3 = sourcePackageReference.Environment.Path.Replace(sourceServer.Path, targetServer.Path);
                                            // If the referenced environment is missing on the
                                            // target, its folder is checked again through
                                            // getFolder and deployed when needed, and then the
                                            // environment itself is deployed.
                                            if (CBEnvironment.getEnvironment(targetPath3, targetServer) == null)
                                            {
                                                string packageReferenceEnvironmentFolderPath = sourcePackageReference.Environment.Folder.Path.Replace(sourceServer.Path, targetServer.Path);
                                                if (CBFolder.getFolder(packageReferenceEnvironmentFolderPath, targetServer) == null)
                                                {
                                                    CBFolder sourcePackageRelativeReferenceEnvironmentFolder = CBFolder.getFolder(sourcePackageReference.Environment.Folder.Path, sourceServer);


                                                    method = "DeployFolderDiffs";
                                                    msg = "Deploying the relative package reference target environment folder " + sourcePackageRelativeReferenceEnvironmentFolder.Name;
                                                    rtnString += "   - " + msg + "\r\n";
                                                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                                    sourcePackageRelativeReferenceEnvironmentFolder.deployFolder(sourceServer, targetServer, sourcePackageRelativeReferenceEnvironmentFolder);


                                                    targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                                                    targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                                                    CBFolder targetPackageRelativeReferenceEnvironmentFolder = CBFolder.getFolder(packageReferenceEnvironmentFolderPath, targetServer);
                                                }

                                                // The source environment is read again from the
                                                // source server by its path, deployed over the
                                                // target connection, and the target model is then
                                                // refreshed.
                                                CBEnvironment sourcePackageRelativeReferenceEnvironment = CBEnvironment.getEnvironment(sourcePackageReference.Environment.Path, sourceServer);
                                                method = "DeployFolderDiffs";
                                                msg = "Deploying the relative package reference environment " + sourcePackageRelativeReferenceEnvironment.Name;
                                                rtnString += "   - " + msg + "\r\n";
                                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                                sourcePackageRelativeReferenceEnvironment.deployEnvironment(connTarget, true, sourcePackageReference.Environment.Folder);

                                                targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                                                targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                                                CBEnvironment targetPackageRelativeReferenceEnvironment = CBEnvironment.getEnvironment(targetPath3, targetServer);
                                            }


                                            method = "DeployFolderDiffs";
                                            msg = "Deploying package reference " + sourceFolder.Name + "\\" + sourceProject.Name + "\\" + sourcePackage.Name + "\\" + sourcePackageReference.Name + " to Package (Path): " + targetPackagePath;
                                            rtnString += "   - " + msg + "\r\n";
                                            if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                                            {
                                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                            }
                                            // Here relativeness comes from the reference's Type,
                                            // unlike the later loops, which compare folder names.
                                            bool isRelative = sourcePackageReference.Type == CBReference.ReferenceType.Relative;
                                            // Target path of the reference, mapped with the same
                                            // server-path replacement used for folders and
                                            // packages.
                                            string newReferenceTargetPath = sourcePackageReference.Path.Replace(sourceServer.Path, targetServer.Path);
                                            sourcePackageReference.deployReference(connTarget, sourcePackageReference, sourcePackageReference.Environment, targetFolder, targetProject, isRelative, targetPackage, newReferenceTargetPath);
                                            // Both flags are cleared after deployment so that the
                                            // next package-scoped reference is judged on its own
                                            // mismatches.
                                            deployPackageReference = false;
                                            deployPrPackageReference = false;
                                        }
                                    }
                                }




                                // Package parameter overrides are pushed for every package,
                                // whether or not anything in it was flagged.
                                method = "DeployFolderDiffs";
                                msg = "Deploy Package Parameter Overrides for Package " + sourceFolder.Name + "\\" + sourceProject.Name + "\\" + sourcePackage.Name;
                                rtnString += "   - " + msg + "\r\n";
                                sourcePackage.deployPackageParameterLiterals(connTarget, true, "");


                                // Every reference of the package, of any scope, is deployed again
                                // here, using the source-side environment, folder and project
                                // objects and the source package.
                                if (sourcePackage.References != null && sourcePackage.References.Count > 0)
                                {
                                    foreach (CBReference sourceParameterReference in sourcePackage.References)
                                    {
                                        // Counts as relative when the environment's folder name
                                        // equals the project's folder name. For example, "Fin" and
                                        // "Fin" give true, while "Shared" and "Fin" give false.
                                        bool isRelative = sourceParameterReference.EnvironmentFolderName == sourceParameterReference.Project.Folder.Name ? true : false;
                                        string newReferenceTargetPath = sourceParameterReference.Path.Replace(sourceServer.Path, targetServer.Path);
                                        sourceParameterReference.deployReference(connTarget, sourceParameterReference, sourceParameterReference.Environment, sourceParameterReference.Environment.Folder, sourceParameterReference.Project, isRelative, sourcePackage, newReferenceTargetPath);
                                    }
                                }
                                // msg still holds the package override message at this point, so
                                // this log repeats it after the references were sent.
                                if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                                {
                                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                }


                                // Each package connection gets its parameter literals pushed,
                                // followed by any references bound to that connection.
                                if (sourcePackage.Connections != null && sourcePackage.Connections.Count > 0)
                                {
                                    foreach (CBConnection sourcePackageConnection in sourcePackage.Connections)
                                    {
                                        method = "DeployFolderDiffs";
                                        msg = "Deploy Package Connection Parameters for " + sourcePackageConnection.Name + " in Package " + sourceFolder.Name + "\\" + sourceProject.Name + "\\" + sourcePackage.Name + "\\" + sourcePackageConnection.Name;
                                        rtnString += "   - " + msg + "\r\n";
                                        sourcePackage.deployPackageConnectionParameterLiterals(sourcePackageConnection, connTarget, true, "");
                                        if (sourcePackageConnection.References != null && sourcePackageConnection.References.Count > 0)
                                        {
                                            foreach (CBReference sourceConnectionReference in sourcePackageConnection.References)
                                            {
                                                bool isRelative = sourceConnectionReference.EnvironmentFolderName == sourceConnectionReference.Project.Folder.Name ? true : false;
                                                // Receives the method's targetPath argument as
                                                // given, without mapping it to a reference path.
                                                sourceConnectionReference.deployConnectionReference(sourcePackageConnection, connTarget, sourceConnectionReference, sourceConnectionReference.Environment, sourceConnectionReference.Environment.Folder, sourceConnectionReference.Project, isRelative, sourcePackage, targetPath);
                                            }
                                        }
                                        if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                                        {
                                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                        }
                                    }
                                }
                            }
                        }
                        // Last deployment site, tag (2). It covers projects without packages and
                        // projects where an earlier deployProject call returned null.
                        if (deployProjectFlag && !deployProjectFlagDone)
                        {

                            CBProject project = this.deployProject(sourceServer, targetServer, connTarget, targetFolder, sourceProject, targetFolderPath, targetServerIndex, oldSourceProjectPath, oldTargetProjectPath, applicationName, applicationVersion, minVersion, BaseFont);
                            if (project != null)
                            {
                                rtnString += "Deployed " + project?.ToString() + " (2)";
                                deployProjectFlagDone = true;
                                targetServer = null;
                                targetFolder = null;
                                targetProject = null;
                                targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                                targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                                targetProject = targetFolder.Projects.Find(proj => proj.Path == targetProjectPath);
                            }
                            // After this site the flag is cleared whether or not a project came
                            // back, and the target model is re-read so that targetProject reflects
                            // the outcome.
                            deployProjectFlag = false;
                            targetServer = null;
                            targetFolder = null;
                            targetProject = null;
                            targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                            targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                            targetProject = targetFolder.Projects.Find(proj => proj.Path == targetProjectPath);
                        }
                        // Runs for every project, deployed or not, with targetProject possibly
                        // null. Its returned text is appended to the report.
                        rtnString += this.deployProjectReferences(sourceProject, targetProject, BaseFont);



                        method = "DeployFolderDiffs";
                        msg = "Deploy Project Overrides for Project " + sourceFolder.Name + "\\" + sourceProject.Name;
                        rtnString += "   - " + msg + "\r\n";
                        // Project parameter overrides are pushed for every project, whatever its
                        // comparison state.
                        sourceProject.deployProjectParameterLiterals(connTarget, true, "");


                        // Project-level references pass null as the package, which distinguishes
                        // them from the package-level calls above.
                        if (sourceProject.References != null && sourceProject.References.Count > 0)
                        {
                            foreach (CBReference sourceProjectReference in sourceProject.References)
                            {
                                bool isRelative = sourceProjectReference.EnvironmentFolderName == sourceProjectReference.Project.Folder.Name ? true : false;
                                string newReferenceTargetPath = sourceProjectReference.Path.Replace(sourceServer.Path, targetServer.Path);
                                sourceProjectReference.deployReference(connTarget, sourceProjectReference, sourceProjectReference.Environment, sourceProjectReference.Environment.Folder, sourceProjectReference.Project, isRelative, null, newReferenceTargetPath);
                            }
                        }
                        if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                        {
                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                        }


                        // The target model is refreshed before the connection step so that the
                        // lookups use the state left by the reference deployments.
                        targetServer = null;
                        targetFolder = null;
                        targetProject = null;
                        targetServer = this.returnCBServer(connTarget, targetServerIndex, overWriteChoice, BaseFont, DateTime.Now, CBCatalog.CATALOGBASE_APPLICATION.Other);
                        targetFolder = targetServer.CBIS.Catalog.Folders.Find(dir => dir.Path == targetFolderPath);
                        targetProject = targetFolder.Projects.Find(proj => proj.Path == targetProjectPath);


                        // Each project connection gets its parameter literals pushed, followed by
                        // its references. null is passed as the package because these belong to
                        // the project.
                        if (sourceProject.Connections != null && sourceProject.Connections.Count > 0)
                        {
                            foreach (CBConnection sourceProjectConnection in sourceProject.Connections)
                            {
                                method = "DeployFolderDiffs";
                                msg = "Deploy Parameter Overrides for Project Connection " + sourceProjectConnection.Name + " in Project " + sourceFolder.Name + "\\" + sourceProject.Name + "\\" + sourceProjectConnection.Name;
                                rtnString += "   - " + msg + "\r\n";
                                sourceProject.deployProjectConnectionParameterLiterals(sourceProjectConnection, connTarget, true, "");
                                if (sourceProjectConnection.References != null && sourceProjectConnection.References.Count > 0)
                                {
                                    foreach (CBReference sourceConnectionReference in sourceProjectConnection.References)
                                    {
                                        bool isRelative = sourceConnectionReference.EnvironmentFolderName == sourceConnectionReference.Project.Folder.Name ? true : false;
                                        sourceConnectionReference.deployConnectionReference(sourceProjectConnection, connTarget, sourceConnectionReference, sourceConnectionReference.Environment, sourceConnectionReference.Environment.Folder, sourceConnectionReference.Project, isRelative, null, targetPath);
                                    }
                                }
                                if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
                                {
                                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The catch also overwrites the sourceClass field and sets level to Error and
                // eventtype to Exception, and these values remain in the fields afterwards. The
                // new exception carries only the message text, with no inner exception attached.
                method = "DeployFolderDiffs";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + e.Message;
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // Reached only when no exception occurred. It reports the latest targetServer object,
            // which is the last returnCBServer result.
            msg = "Completed for sourcePath: " + sourcePath + " targetPath: " + targetPath + " sourceServer: " + sourceServer.Name + " targetServer: " + targetServer.Name + " targetServerIndex: " + targetServerIndex.ToString();
            rtnString += "   - " + msg + "\r\n";
            if (opt.LogDepth >= KLogMessage.LogDepth.MethodEntryAndExit)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // The caller receives the accumulated step lines and deployment tags in the order in
            // which they happened.
            return rtnString;
        }

    }//CBCatalogCompare
}//namespace
