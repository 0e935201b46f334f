/*
 * Copies catalog projects and the items that hang off them (package parameter literals, package
 * and project references, connections, environments and their folders) from a source server to a
 * target server. Every target location is found by taking a source path and swapping the source
 * server's Path prefix for the target server's. deployFolderProjects walks a folder's projects,
 * decides per project whether to deploy, and then calls deployFolderProjectCollateral, which runs
 * package collateral, project parameter literals, project references and connections in that
 * order. All methods share the instance fields sourceClass, method, msg, level, eventtype and klm
 * as scratch state for log entries, so each one sets them again before every write. On failure
 * each method logs an Error entry and throws a new Exception whose message starts with
 * "CBCatalogCompare.<method>".
 */
using ALog;
using Microsoft.Identity.Client;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Drawing;
using System.IO.Compression;
using System.Linq;
using System.Diagnostics;

namespace CatalogBase
{
    internal partial class CBCatalogCompare
    {
        #region DeployProjectReferences
        /// <summary>
        /// For each unbroken project-scoped reference of sourceProject, makes sure the referenced
        /// environment's folder and the environment exist on the target server, then deploys the
        /// reference onto targetProject. Returns a text report where each step adds a line of the
        /// form "   - &lt;msg&gt;\r\n". Package-scoped references are filtered out here.
        /// </summary>
        internal string deployProjectReferences(CBProject sourceProject, CBProject targetProject, Font BaseFont)
        {
            method = "deployProjectReferences";
            msg = "Starting for sourceProject: " + sourceProject.Name + " targetProject: " + targetProject.Name;
            eventtype = KLogMessage.EventType.StartStop;
            level = KLogMessage.LevelType.Info;

            // Log entries are written only when LogDepth is Medium or higher. The returned report
            // is built at every depth.
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            // The report starts with the start message, for example "   - Starting for
            // sourceProject: A targetProject: B\r\n". If the project has no usable references,
            // this is the only line returned.
            string resultMessage = "   - " + msg + "\r\n";

            try
            {
                CBFolder sourceProjectFolder = sourceProject.Folder;
                CBFolder targetProjectFolder = targetProject.Folder;
                // Servers are reached through Folder.Catalog.IS.Server. Each server's Path is the
                // prefix that the Replace calls below swap from source to target.
                CBServer sourceServer = sourceProjectFolder.Catalog.IS.Server;
                CBServer targetServer = targetProjectFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;

                // A null or empty References list skips the loop entirely, and no exception is
                // raised.
                if (sourceProject.References != null && sourceProject.References.Count > 0)
                {
                    // Only references whose ReferenceScope is Project are handled. Any other scope
                    // is left untouched by this method.
                    foreach (CBReference reference in sourceProject.References.Where<CBReference>(prjrf => prjrf.ReferenceScope == CBReference.EnumReferenceScope.Project))
                    {
                        // A broken reference is skipped with no log entry and no report line.
                        if (reference.Broken == false)
                        {
                            CBEnvironment sourceReferenceEnvironment;
                            bool referenceEnvironmentRelative;
                            string targetProjectReferenceEnvironmentPath;

                            // This compares folder names, not paths. When the environment's folder
                            // has the same name as the target project's folder, this block is
                            // skipped, and the path-based check further down still catches a
                            // missing environment.
                            if (reference.Environment.Folder.Name != targetProjectFolder.Name)
                            {
                                // Maps the folder path to the target by prefix swap. For example,
                                // with source Path "SRC\" and target Path "TGT\",
                                // "SRC\IS\SSISDB\Fin\" becomes "TGT\IS\SSISDB\Fin\". Replace
                                // changes every occurrence of the source prefix text, not only the
                                // leading one.
                                string targetProjectReferenceEnvironmentFolderPath = reference.Environment.Folder.Path.Replace(sourceServer.Path, targetServer.Path);
                                CBFolder sourceProjectReferenceEnvironmentFolder = reference.Environment.Folder;
                                // This checks the cached folder list of the target catalog by
                                // exact path. A null result means the folder is deployed before
                                // the environment is looked at.
                                if (targetServer.CBIS.Catalog.Folders.Find(f => f.Path == targetProjectReferenceEnvironmentFolderPath) == null)
                                {
                                    method = "deployProjectReferences";
                                    msg = "Deploying the project relative reference environment folder " + reference.Environment.Folder.Name;
                                    if (opt.LogDepth >= CBOptions.logDepth.Medium)
                                    {
                                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                                    }

                                    resultMessage = resultMessage + "   - " + msg + "\r\n";
                                    // The folder deploy is called on the source folder object,
                                    // with the source server, the target server and that same
                                    // folder.
                                    reference.Environment.Folder.deployFolder(sourceServer, targetServer, sourceProjectReferenceEnvironmentFolder);
                                    CBFolder targetProjectReferenceEnvironmentFolder = targetServer.CBIS.Catalog.Folders.Find(f => f.Path == targetProjectReferenceEnvironmentFolderPath);

                                }
                            }

                            // Looks targetProjectFolder up again by its own path in the target
                            // catalog's folder list, so later calls use the instance that list now
                            // holds. If the list lacks that path, the variable becomes null and is
                            // passed on as null to deployReference.
                            targetProjectFolder = targetServer.CBIS.Catalog.Folders.Find(f => f.Path == targetProjectFolder.Path);
                            // The environment path is mapped the same way as the folder path.
                            // getEnvironment then looks it up on the target server, and null means
                            // it is absent.
                            string targetProjectReferenceEnvironmentPath2 = reference.Environment.Path.Replace(sourceServer.Path, targetServer.Path);
                            CBEnvironment check = CBEnvironment.getEnvironment(targetProjectReferenceEnvironmentPath2, targetServer);

                            // A second guard, separate from the name test above: only an
                            // environment absent on the target is deployed, after its folder is
                            // resolved by path and deployed when that also fails.
                            if (check == null)
                            {
                                string targetProjectReferenceEnvironmentFolderPath = reference.Environment.Folder.Path.Replace(sourceServer.Path, targetServer.Path);
                                // This lookup goes through CBFolder.getFolder against the target
                                // server, rather than the cached list Find used earlier.
                                CBFolder check2folder = CBFolder.getFolder(targetProjectReferenceEnvironmentFolderPath, targetServer);

                                if (check2folder == null)
                                {
                                    // The source folder is read again from the source server by
                                    // path, and that copy is the one deployed.
                                    CBFolder sourceEnvironmentFolder = CBFolder.getFolder(reference.Environment.Folder.Path, sourceServer);

                                    method = "deployProjectReferences";
                                    msg = "Deploying the relative project reference target environment folder " + sourceEnvironmentFolder.Name;
                                    if (opt.LogDepth >= CBOptions.logDepth.Medium)
                                    {
                                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                    }
                                    resultMessage = resultMessage + "   - " + msg + "\r\n";
                                    // The environment's own folder is passed as the third
                                    // argument here, as in the earlier folder deploy.
                                    sourceEnvironmentFolder.deployFolder(sourceServer, targetServer, sourceEnvironmentFolder);
                                    // Looks the target project folder up again by path after the
                                    // folder deploy, as done above.
                                    targetProjectFolder = targetServer.CBIS.Catalog.Folders.Find(f => f.Path == targetProjectFolder.Path);
                                    CBFolder resultProjectReferenceEnvironmentFolder = CBFolder.getFolder(targetProjectReferenceEnvironmentFolderPath, targetServer);
                                }

                                // The environment is read again from the source server by its
                                // path. Its Name feeds the log message, and the object itself
                                // performs the deploy.
                                sourceReferenceEnvironment = CBEnvironment.getEnvironment(reference.Environment.Path, sourceServer);
                                method = "deployProjectReferences";
                                msg = "Deploying the relative project reference environment " + sourceReferenceEnvironment.Name;
                                if (opt.LogDepth >= CBOptions.logDepth.Medium)
                                {
                                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                }
                                resultMessage = resultMessage + "   - " + msg + "\r\n";
                                // The environment deploy is handed the source-side environment
                                // folder.
                                sourceReferenceEnvironment.deployEnvironment(targetConnection, true, reference.Environment.Folder);
                                // Looks the target project folder up again once more, so the
                                // deployReference call below gets the instance now held in the
                                // target catalog's list.
                                targetProjectFolder = targetServer.CBIS.Catalog.Folders.Find(f => f.Path == targetProjectFolder.Path);
                                CBEnvironment resultTargetProjectEnvironment = CBEnvironment.getEnvironment(targetProjectReferenceEnvironmentPath2, targetServer);
                            }

                            method = "deployProjectReferences";
                            // For example, a source folder "Fin", a referencing project "P1" and a
                            // reference "R" give "Deploying project reference Fin\P1\R to Project
                            // (Path): <target project path>".
                            msg = "Deploying project reference " + sourceProjectFolder.Name + "\\" + reference.Project.Name + "\\" + reference.Name + " to Project (Path): " + targetProject.Path;
                            if (opt.LogDepth >= CBOptions.logDepth.Medium)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }

                            resultMessage = resultMessage + "   - " + msg + "\r\n";
                            // The relative flag is true only when the reference Type is Relative.
                            // Every other type is deployed as non-relative.
                            referenceEnvironmentRelative = reference.Type == CBReference.ReferenceType.Relative;
                            // The reference's own path is mapped to the target by the same
                            // server-prefix swap, and is passed as the last argument.
                            targetProjectReferenceEnvironmentPath = reference.Path.Replace(sourceServer.Path, targetServer.Path);
                            // The reference is both the object called and the second argument. It
                            // is passed with its source-side Environment, the looked-up target
                            // project folder and target project, the relative flag, and null in
                            // the sixth position.
                            reference.deployReference(targetConnection, reference, reference.Environment, targetProjectFolder, targetProject, referenceEnvironmentRelative, null, targetProjectReferenceEnvironmentPath);

                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception stops the remaining references. Items already deployed on the
                // target stay in place, and the caller gets a new Exception carrying the formatted
                // message.
                method = "deployProjectReferences";
                sourceClass = "CBCatalogCompare";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // These fields are shared across the class, so they are set fresh before the
            // completion entry is logged.
            sourceClass = "CBCatalogCompare";
            method = "deployProjectReferences";
            msg = "Completed.";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            return resultMessage;
        }

        /// <summary>
        /// Deploys one named project from the source project's folder into targetFolder and returns
        /// the resulting target project. Before the call, targetProjectTag is normalised:
        /// backslashes become slashes, and the "/Projects" and "/Folders" segments are removed.
        /// populateProjects is fixed to false.
        /// </summary>
        private CBProject deployProject(CBServer sourceServer, CBServer targetServer, SqlConnection targetConnection, CBFolder targetFolder, CBProject sourceProject, string targetFolderPath, int targetServerIndex, string sourceProjectTag, string targetProjectTag, string applicationName, string applicationVersion, int catalogVersion, Font BaseFont)
        {
            string step = "Deploying the project " + sourceProject.Folder.Name + "\\" + sourceProject.Name + " to target Folder (Path): " + targetFolderPath;
            sourceClass = "CBCatalogCompare";
            method = "DeployProject";
            msg = step;
            eventtype = KLogMessage.EventType.Complete;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            CBProject targetProject = null;
            CBFolder sourceProjectFolder = sourceProject.Folder;
            bool populateProjects = false;
            try
            {
                sourceProjectTag.Replace(@"\", "/").Replace("/Projects", "").Replace("/Folders", "");
                // Worked example: "TGT\IS\SSISDB\Folders\Fin\Projects\P1\" becomes
                // "TGT/IS/SSISDB/Folders/Fin/Projects/P1/", then "TGT/IS/SSISDB/Folders/Fin/P1/",
                // then "TGT/IS/SSISDB/Fin/P1/". Order matters only for slashes: the segment
                // removals match forward slashes, so the backslash swap must run first.
                string targetProjectTag2 = targetProjectTag.Replace(@"\", "/").Replace("/Projects", "").Replace("/Folders", "");
                // The deploy is driven from the source project's folder and receives the target
                // folder, the normalised tag and the project name. Its return value is what this
                // method returns.
                targetProject = sourceProjectFolder.deployProject(sourceServer, targetServer, targetFolder, targetProjectTag2, sourceProject.Name, populateProjects, BaseFont, klog);
            }
            catch (Exception e)
            {
                method = "DeployProject";
                sourceClass = "CBCatalogCompare";
                // Unlike the other methods in this class, the error text also carries the Step
                // line, so it names the project and target folder path that failed.
                msg = String.Format("{0}.{1}\nStep: {2}\nError Message: {3}", sourceClass, method, step, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);

            }

            sourceClass = "CBCatalogCompare";
            method = "DeployProject";
            msg = "Completed deploying the project " + sourceProject.Folder.Name + "\\" + sourceProject.Name + " to target Folder (Path): " + targetFolderPath;
            eventtype = KLogMessage.EventType.Complete;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            return targetProject;
        }

        /// <summary>
        /// For each environment in sourceFolder, picks a target folder, deploys the environment
        /// into it, and then reloads that folder's environments. Returns the folder from the last
        /// iteration, or null when sourceFolder has no environments.
        /// </summary>
        internal CBFolder deployFolderEnvironments(CBFolder sourceFolder, CBFolder targetFolder)
        {
            sourceClass = "CBCatalogCompare";
            method = "deployFolderEnvironments for folder " + sourceFolder.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Complete;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            CBFolder targetEnvironmentFolder = null;
            try
            {
                CBServer sourceServer = sourceFolder.Catalog.IS.Server;
                CBServer targetServer = targetFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;
                // Every iteration uses this same path, so the folder lookup below is always for
                // targetFolder's path, never for the environment's own folder path.
                string targetPath = targetFolder.Path;



                if (sourceFolder.Environments != null && sourceFolder.Environments.Count > 0)
                {
                    foreach (CBEnvironment sourceEnvironment in sourceFolder.Environments)
                    {
                        CBFolder environmentFolder = sourceEnvironment.Folder;
                        // This is an exact path match against the cached folder list of the target
                        // catalog.
                        targetEnvironmentFolder = targetServer.CBIS.Catalog.Folders.Find(f => f.Path == targetPath);
                        if (targetEnvironmentFolder == null)
                        {
                            // When the folder is missing, it is deployed from the environment's
                            // source folder, and the value returned becomes the folder used for
                            // the environment.
                            targetEnvironmentFolder = sourceEnvironment.Folder.deployFolder(sourceServer, targetServer, environmentFolder);
                        }
                        else
                        {
                            // When the path is found, the passed-in targetFolder instance is used
                            // rather than the list entry that matched.
                            targetEnvironmentFolder = targetFolder;
                        }

                        // The environment is deployed over the target server's connection into the
                        // chosen folder.
                        sourceEnvironment.deployEnvironment(targetConnection, true, targetEnvironmentFolder);
                        // The folder returned from reloading its environments replaces the
                        // variable. The next iteration sets it again from the lookup.
                        targetEnvironmentFolder = targetEnvironmentFolder.getFolderEnvironments(targetConnection, targetEnvironmentFolder.Path, klog);

                    }
                }
            }
            catch (Exception e)
            {
                method = "deployFolderEnvironments";
                sourceClass = "CBCatalogCompare";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            sourceClass = "CBCatalogCompare";
            method = "deployFolderEnvironments for folder " + sourceFolder.Name;
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Complete;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            // Returns the last folder used, or null when there were no environments or the list
            // was null.
            return targetEnvironmentFolder;
        }

        /// <summary>
        /// Walks sourceFolder's projects and matches each one by Name against targetFolder's
        /// projects. A project missing on the target is deployed. A project that already exists is
        /// deployed again only when replace is true. After a deploy, collateral is copied when
        /// populateProjects is false, except in one case: a project missing from a non-empty target
        /// list, which always gets collateral.
        /// </summary>
        internal void deployFolderProjects(CBFolder sourceFolder, CBFolder targetFolder, bool populateProjects, Font BaseFont, bool replace = false)
        {
            sourceClass = "CBCatalogCompare";
            // method carries the folder and target server name, so start and completion entries
            // can be told apart per folder.
            method = "deployFolderProjects for folder " + sourceFolder.Name + " to Server " + targetFolder.Catalog.IS.Server.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                CBServer sourceServer = sourceFolder.Catalog.IS.Server;
                CBServer targetServer = targetFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;

                if (sourceFolder.Projects != null)
                {
                    if (sourceFolder.Projects.Count > 0)
                    {
                        foreach (CBProject sourceProject in sourceFolder.Projects)
                        {
                            // Builds a catalog tag by stripping the server's "IS\SSISDB\" prefix
                            // from the folder path. For example, server Path "SRC\" and folder
                            // path "SRC\IS\SSISDB\Fin\" with project "P1" give
                            // "/SSISDB/Fin/Projects/P1/".
                            string sourceProjectTag = "/SSISDB/" + sourceFolder.Path.Replace(sourceServer.Path + "IS\\SSISDB\\", "").Replace(@"\", "/") + @"Projects/" + sourceProject.Name + @"/";
                            string targetProjectTag = sourceProject.Path.Replace(sourceServer.Path, targetServer.Path);
                            // targetFolderPath is the target folder path followed by "Projects\".
                            // It is what the folder-level deployProject receives as its path
                            // argument.
                            string targetFolderPath = targetFolder.Path + @"Projects\";
                            sourceProjectTag.Replace(@"\", "/").Replace("/Projects", "").Replace("/Folders", "");
                            targetProjectTag.Replace(@"\", "/").Replace("/Projects", "").Replace("/Folders", "");
                            int sourceServerCatalogVersion = sourceServer.CBIS.Catalog.CatalogVersion;
                            int targetServerCatalogVersion = targetServer.CBIS.Catalog.CatalogVersion;

                            CBProject targetProject = null;

                            if (targetFolder.Projects != null)
                            {
                                if (targetFolder.Projects.Count > 0)
                                {
                                    // Projects are matched by exact, case-sensitive Name
                                    // comparison. A source project named "P1" matches only a
                                    // target project also named "P1".
                                    targetProject = targetFolder.Projects.Find(p => p.Name == sourceProject.Name);
                                    if (targetProject == null)
                                    {
                                        // In this branch, collateral follows the deploy whatever
                                        // populateProjects holds.
                                        targetProject = targetFolder.deployProject(sourceServer, targetServer, targetFolder, targetFolderPath, sourceProject.Name, populateProjects, BaseFont, klog);

                                        deployFolderProjectCollateral(sourceProject, targetProject, populateProjects, BaseFont);
                                    }
                                    else
                                    {
                                        // When replace is false, an existing target project is
                                        // left as it is, and no collateral is copied for it.
                                        if (replace == true)
                                        {
                                            targetProject = targetFolder.deployProject(sourceServer, targetServer, targetFolder, targetFolderPath, sourceProject.Name, populateProjects, BaseFont, klog);
                                            if (populateProjects == false)
                                            {
                                                deployFolderProjectCollateral(sourceProject, targetProject, populateProjects, BaseFont);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // The target folder has a project list that is empty, so every
                                    // source project is deployed.
                                    targetProject = targetFolder.deployProject(sourceServer, targetServer, targetFolder, targetFolderPath, sourceProject.Name, populateProjects, BaseFont, klog);
                                    if (populateProjects == false)
                                    {
                                        deployFolderProjectCollateral(sourceProject, targetProject, populateProjects, BaseFont);
                                    }
                                }

                            }
                            else
                            {
                                // The target folder's project list is null, which is treated the
                                // same as an empty list.
                                targetProject = targetFolder.deployProject(sourceServer, targetServer, targetFolder, targetFolderPath, sourceProject.Name, populateProjects, BaseFont, klog);
                                if (populateProjects == false)
                                {
                                    deployFolderProjectCollateral(sourceProject, targetProject, populateProjects, BaseFont);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The first failing project ends the loop. Projects processed before it remain
                // deployed on the target.
                method = "deployFolderProjects";
                sourceClass = "CBCatalogCompare";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            sourceClass = "CBCatalogCompare";
            method = "deployFolderProjects for folder " + sourceFolder.Name + " to Server " + targetFolder.Catalog.IS.Server.Name;
            msg = "Completed deploying projects for folder " + sourceFolder.Name + " to Server " + targetFolder.Catalog.IS.Server.Name;
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

        }

        /// <summary>
        /// Copies everything that depends on an already deployed project, in this order: package
        /// collateral, project parameter literals, project references, then connections. Each step
        /// runs only when its source collection is non-null and non-empty. A failure in any step
        /// skips the steps after it.
        /// </summary>
        internal void deployFolderProjectCollateral(CBProject sourceProject, CBProject targetProject, bool populateProjects, Font BaseFont)
        {
            sourceClass = "CBCatalogCompare";
            method = "deployFolderProjectCollateral for project " + sourceProject.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                CBFolder sourceProjectFolder = sourceProject.Folder;
                CBFolder targetProjectFolder = targetProject.Folder;
                CBServer sourceServer = sourceProjectFolder.Catalog.IS.Server;
                CBServer targetServer = targetProjectFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;
                string sourceProjectFolderPath = sourceProjectFolder.Path;
                string targerProjectFolderPath = targetProjectFolder.Path;
                if (sourceProject.Packages != null)
                {
                    if (sourceProject.Packages.Count > 0)
                    {
                        // Package-level work runs first, so package parameters, references and
                        // connections are in place before project-level items are applied.
                        deployPackagesCollateral(sourceProject, targetProject, BaseFont);
                    }
                }
                #region Parameters
                // Nested calls overwrite the shared fields, so these are set again before the next
                // steps.
                method = "deployFolderProjectCollateral";
                sourceClass = "CBCatalogCompare";

                if (sourceProject.Parameters != null)
                {
                    if (sourceProject.Parameters.Count > 0)
                    {
                        // The target project's folder is passed here, and only its Name and server
                        // are used further down.
                        deployProjectParameterLiterals(sourceProject, targetProject, targetProjectFolder);
                    }
                }

                #endregion
                #region References
                if (sourceProject.References != null)
                {
                    if (sourceProject.References.Count > 0)
                    {
                        // The text report returned by deployProjectReferences is not kept here.
                        deployProjectReferences(sourceProject, targetProject, BaseFont);
                    }
                }
                #endregion
                #region Connections
                method = "deployFolderProjectCollateral";
                sourceClass = "CBCatalogCompare";

                if (sourceProject.Connections != null)
                {
                    if (sourceProject.Connections.Count > 0)
                    {
                        deployProjectConnections(sourceProject, targetProject);
                    }
                }
                #endregion

            }
            catch (Exception e)
            {
                // The caller receives a new Exception whose text is prefixed with this method's
                // name. The message of the nested method's own exception is kept inside it.
                method = "deployFolderProjectCollateral";
                sourceClass = "CBCatalogCompare";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            sourceClass = "CBCatalogCompare";
            method = "deployFolderProjectCollateral for project " + sourceProject.Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;
            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

        }

        #endregion

        #region deployProjectParameterLiterals
        /// <summary>
        /// Applies the source project's parameter literals on the target server. The work is
        /// delegated to the source project object, which receives the target connection, true, and
        /// the target folder's name.
        /// </summary>
        internal void deployProjectParameterLiterals(CBProject sourceProject, CBProject targetProject, CBFolder targetFolder)
        {            //Log opening this method
            #region Setup and Open Up Log
            // The target server comes from the folder passed in, not from targetProject.
            CBServer targetServer = targetFolder.Catalog.IS.Server;
            sourceClass = "CBCatalogCompare";
            method = "deployProjectParameterLiterals for " + sourceProject.Name;

            msg = "Deploying the project " + sourceProject.Name + " to Server " + targetServer.Name;
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;

            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // The call passes the target server's connection, the flag true, and only the
                // folder Name. The target project is located by that name inside the called
                // method.
                sourceProject.deployProjectParameterLiterals(targetServer.SqlConnection, true, targetFolder.Name);
            }
            catch (Exception e)
            {
                method = "deployProjectParameterLiterals";
                sourceClass = "CBCatalogCompare";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            #endregion
            #region Complete and Close Log
            sourceClass = "CBCatalogCompare";
            method = "deployProjectParameterLiterals for " + sourceProject.Name;
            msg = "Completed deploying the project " + sourceProject.Name + " to Server " + targetServer.Name;
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;

            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

            }
            #endregion
        }

        #endregion
        /// <summary>
        /// For each source package, finds the target package with the mapped path inside
        /// targetProject.Packages, then copies parameter literals, references and connections to
        /// it, each only when the source collection is non-null and non-empty.
        /// </summary>
        internal void deployPackagesCollateral(CBProject sourceProject, CBProject targetProject, System.Drawing.Font BaseFont)
        {

            //Log opening this method
            #region Setup and Open Up Log
            sourceClass = "CBCatalogCompare";
            method = "deployPackagesCollateral for " + sourceProject.Name;

            msg = "Starting for " + sourceProject.Name;
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;

            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            #endregion
            try
            {

                // The target server is taken from targetProject's folder, so targetProject must
                // already belong to a folder in the target catalog.
                CBFolder sourceProjectFolder = sourceProject.Folder;
                CBFolder targetProjectFolder = targetProject.Folder;
                CBServer sourceServer = sourceProjectFolder.Catalog.IS.Server;
                CBServer targetServer = targetProjectFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;
                string sourceProjectFolderPath = sourceProjectFolder.Path;
                string targerProjectFolderPath = targetProjectFolder.Path;

                #region Packages
                if (sourceProject.Packages != null)
                {
                    if (sourceProject.Packages.Count > 0)
                    {
                        foreach (CBPackage sourcePackage in sourceProject.Packages)
                        {
                            // Prefix swap example: "SRC\IS\SSISDB\Fin\Projects\P1\Pkg" becomes
                            // "TGT\IS\SSISDB\Fin\Projects\P1\Pkg" when the server Paths are "SRC\"
                            // and "TGT\".
                            string targetPackagePath = sourcePackage.Path.Replace(sourceServer.Path, targetServer.Path);
                            // Find returns null when no target package has that exact path, and
                            // that null is what the calls below receive.
                            CBPackage targetPackage = targetProject.Packages.Find(pkg => pkg.Path == targetPackagePath);

                            #region Parameters
                            if (sourcePackage.Parameters != null)
                            {
                                if (sourcePackage.Parameters.Count > 0)
                                {
                                    // Parameter literals go first, before references and
                                    // connections for the same package.
                                    deployPackageParameterLiterals(sourcePackage, targetPackage);

                                }
                            }
                            #endregion
                            #region References
                            if (sourcePackage.References != null)
                            {
                                if (sourcePackage.References.Count > 0)
                                {



                                    // Package-scoped references are handled here, separately from
                                    // the project-scoped ones handled in deployProjectReferences.
                                    deployPackageReferences(sourcePackage, targetPackage);
                                }

                            }
                            #endregion
                            #region Connections
                            if (sourcePackage.Connections != null)
                            {
                                if (sourcePackage.Connections.Count > 0)
                                {



                                    // Connections are copied last for each package, and are the
                                    // only package step that receives BaseFont.
                                    deployPackageConnections(sourcePackage, targetPackage, BaseFont);
                                }
                            }
                            #endregion

                        }
                    }
                }
                #endregion


            }
            catch (Exception e)
            {
                // The first failing package stops the loop. Packages already processed keep their
                // deployed collateral.
                method = "deployPackagesCollateral";
                sourceClass = "CBCatalogCompare";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            #region Complete and Close Log
            sourceClass = "CBCatalogCompare";
            method = "deployPackagesCollateral for " + sourceProject.Name;
            msg = "Completed deploying for " + sourceProject.Name;
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;

            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            #endregion

        }

        #region deployPackageParameterLiterals
        /// <summary>
        /// Applies one package's parameter literals on the target. It moves from targetPackage to
        /// its project, folder and server to get the target connection and folder name, and then
        /// delegates to the source package.
        /// </summary>
        internal void deployPackageParameterLiterals(CBPackage sourcePackage, CBPackage targetPackage)
        {

            //Log opening this method
            #region Setup and Open Up Log
            sourceClass = "CBCatalogCompare";
            method = "deployPackageParameterLiterals for " + sourcePackage.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;

            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            #endregion
            try
            {
                // targetPackage must be non-null and linked to a project in a folder, because the
                // chain of lookups starts from it.
                CBProject sourceProject = sourcePackage.Project;
                CBProject targetProject = targetPackage.Project;
                CBFolder sourceProjectFolder = sourceProject.Folder;
                CBFolder targetProjectFolder = targetProject.Folder;
                CBServer sourceServer = sourceProjectFolder.Catalog.IS.Server;
                CBServer targetServer = targetProjectFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;


                // The source package performs the deploy, using the target connection, the flag
                // true and the target project folder's Name.
                sourcePackage.deployPackageParameterLiterals(targetConnection, true, targetProjectFolder.Name);

            }
            catch (Exception e)
            {
                // Any failure, including a failure while resolving the target chain above, is
                // logged and rethrown with this method's name in the message.
                method = "deployPackageParameterLiterals";
                sourceClass = "CBCatalogCompare";
                msg = String.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            #region Complete and Close Log
            sourceClass = "CBCatalogCompare";
            method = "deployPackageParameterLiterals for " + sourcePackage.Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.Info;
            eventtype = KLogMessage.EventType.Complete;

            if (opt.LogDepth >= CBOptions.logDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Debug);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            #endregion
        }

        #endregion
    }
}
