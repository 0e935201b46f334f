using ALog;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace CatalogBase
{
    internal partial class CBCatalogCompare
    {
        /// <summary>
        /// Deploys every non-broken environment reference of sourcePackage onto targetPackage.
        /// Before each reference is written, the referenced environment folder and the environment
        /// itself are made to exist on the target server. Both packages must have a Project whose
        /// Folder reaches a server through Catalog.IS.Server, because the servers and the target
        /// connection are derived from that chain. No value is returned, and failures surface only
        /// as the rethrown exception.
        /// </summary>
        internal void deployPackageReferences(CBPackage sourcePackage, CBPackage targetPackage)
        {
            // The shared logging fields are reassigned at the start of every method because an
            // earlier or nested call on this instance may have left its own values in them.
            sourceClass = "CBCatalogCompare";
            method = "deployPackageReferences for sourcePackage: " + sourcePackage.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Information;
            eventtype = ALog.KLogMessage.EventType.Publish;
            // Progress entries are written only when opt.LogDepth is at least Project, although
            // each entry is tagged LogDepth.Package; every progress log in this document uses the
            // same gate.
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            // Everything from here to the end of the try block is covered by one catch, so a null
            // anywhere in the navigation chains below ends the whole method with the wrapped
            // exception.
            try
            {
                // mssc is fixed to true and passed unchanged to deployEnvironment; its meaning
                // belongs to that method.
                bool mssc = true;
                CBServer sourceServer;
                CBServer targetServer;
                CBFolder sourceFolder;
                CBFolder targetFolder;
                SqlConnection targetConnection;
                CBEnvironment environment;
                // The servers are reached through package, project, folder, catalog, IS and server
                // in that order, so the source and target sides can sit on different servers only
                // through their own chains.
                CBProject sourceProject = sourcePackage.Project;
                CBProject targetProject = targetPackage.Project;
                sourceFolder = sourceProject.Folder;
                targetFolder = targetProject.Folder;
                // These folder locals sit outside the reference loop, so each reference overwrites
                // them and nothing from a previous reference is meant to survive in them.
                CBFolder sourceReferenceEnvironmentFolder = null;
                CBFolder targetReferenceEnvironmentFolder = null;
                sourceServer = sourceFolder.Catalog.IS.Server;
                targetServer = targetFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                // Every write to the target goes through this connection; this method neither
                // checks nor opens it.
                targetConnection = targetServer.SqlConnection;

                // ---------------------------------------------------------------------
                // Reference Relative by value -
                // and if the target package environment folder doesn't exist
                // ---------------------------------------------------------------------
                if (sourcePackage.References != null && sourcePackage.References.Count > 0)
                {
                    // References are handled one at a time in list order, and a reference marked
                    // Broken is skipped without any log entry.
                    foreach (CBReference sourcePackageReference in sourcePackage.References)
                    {
                        // ---------------------------------------------------------------------
                        // Deploy the enviroment folder for the enviroment referenced by
                        // the source package
                        // ---------------------------------------------------------------------
                        if (sourcePackageReference.Broken == false)
                        {
                            // The source folder is found by exact Path equality in the source
                            // catalog's folder list; List.Find yields null when nothing matches.
                            string sourcePackageReferenceEnvironmentFolderPath = sourcePackageReference.Environment.Folder.Path;
                            sourceReferenceEnvironmentFolder =
                               sourceServer
                               .CBIS
                               .Catalog
                               .Folders
                               .Find(f => f.Path == sourcePackageReferenceEnvironmentFolderPath);
                            // The target path is the source path with the server part swapped. For
                            // example, with source Path "S1\" and target Path "T1\",
                            // "S1\Catalog\Folders\Env\" becomes "T1\Catalog\Folders\Env\". Replace
                            // swaps every occurrence, not only a leading one.
                            string targetPackageReferenceEnvironmentFolderPath =
                                sourcePackageReferenceEnvironmentFolderPath
                                .Replace(sourceServer.Path, targetServer.Path);
                            targetReferenceEnvironmentFolder =
                              targetServer
                              .CBIS
                              .Catalog
                              .Folders
                              .Find(f => f.Path == targetPackageReferenceEnvironmentFolderPath);
                            // A missing target environment folder is deployed from the source
                            // side, and the folder returned by deployFolder becomes the target
                            // environment folder for the rest of this iteration.
                            if (targetReferenceEnvironmentFolder == null)
                            {
                                method = "deployPackageReferences";
                                msg = "Deploying the package relative reference environment folder " + sourcePackageReference.Environment.Folder.Name;
                                if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                                {
                                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                }

                                targetReferenceEnvironmentFolder = sourcePackageReference.Environment.Folder.deployFolder(
                              sourceServer,
                              targetServer,
                              sourceReferenceEnvironmentFolder);
                            }

                            // The referenced environment's own path is mapped to the target server
                            // the same way, and it is the key used to find the environment in the
                            // target folder.
                            string targetPackageReferencedEnvironmentPath = sourcePackageReference.Environment.Path.Replace(sourceServer.Path, targetServer.Path);

                            // check the package reference environment also exists in the target server
                            // environments list
                            if (targetReferenceEnvironmentFolder.Environments == null)
                            {
                                // A newly deployed or sparsely loaded folder can carry a null
                                // Environments list; giving it an empty list keeps the Find below
                                // from throwing.
                                targetReferenceEnvironmentFolder.Environments
                                    = new List<CBEnvironment>();
                            }

                            // check the reference environment also has an environment in the target project
                            CBEnvironment targetReferenceEnvironment =
                                targetReferenceEnvironmentFolder
                                .Environments
                                .Find(e => e.Path == targetPackageReferencedEnvironmentPath);

                            // This branch runs only when the target folder's environment list has
                            // no entry with the mapped path. It re-checks the folder through
                            // CBFolder.getFolder, deploys the environment, and then reconciles the
                            // target catalog's folder list.
                            if (targetReferenceEnvironment == null)
                            {

                                // check the referenced folder does not exist in target server
                                string relReferenceFolderPath = sourcePackageReference.Environment.Folder.Path
                                    .Replace(sourceServer.Path, targetServer.Path);
                                // This is a second existence check that goes through
                                // CBFolder.getFolder on the target server rather than the
                                // in-memory Find used above.
                                CBFolder targetReferenceFolder = CBFolder.getFolder(relReferenceFolderPath, targetServer);
                                if (targetReferenceFolder == null)
                                {
                                    // The source folder is fetched again by path so that the
                                    // deployment below starts from the source server's own folder
                                    // object.
                                    CBFolder sourceReferenceFolder
                                        = CBFolder.getFolder(sourcePackageReference.Environment.Folder.Path, sourceServer);
                                    method = "deployPackageReferences";
                                    msg = "Deploying the relative package reference target environment folder " + sourceReferenceFolder.Name;
                                    if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                                    {
                                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                    }

                                    // The deployed folder is stored in targetFolder, which is
                                    // later replaced by the name search and the path lookup below,
                                    // while targetReferenceFolder is re-read from the server right
                                    // after.
                                    targetFolder = sourceReferenceFolder.deployFolder(
                                        sourceServer,
                                        targetServer,
                                        sourceReferenceFolder);

                                    // refetch the folder
                                    targetReferenceFolder = CBFolder.getFolder(relReferenceFolderPath, targetServer);
                                }

                                // Deploy the environment for the environment referenced by the source project
                                environment = CBEnvironment.getEnvironment(sourcePackageReference.Environment.Path, sourceServer);
                                // The environment to deploy is fetched from the source server by
                                // the reference's environment path, so a failed lookup surfaces as
                                // an exception on the log line that reads its Name.
                                method = "deployPackageReferences";
                                msg = "Deploying the relative package reference environment " + environment.Name;
                                if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                                {
                                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                }

                                // The environment is created through the target connection inside
                                // targetReferenceEnvironmentFolder, the target-side folder
                                // resolved or deployed earlier in this iteration.
                                environment.deployEnvironment(targetConnection, mssc, targetReferenceEnvironmentFolder);
                                // refetch the target folder with the new environment
                                if (targetServer != null
                                    && targetServer.CBIS != null
                                    && targetServer.CBIS.Catalog != null
                                    && targetServer.CBIS.Catalog.Folders != null)
                                {
                                    // The folder is matched by Name, not by Path, and the first
                                    // folder with that name wins. A same-named folder anywhere in
                                    // the target catalog list therefore satisfies the check.
                                    bool foundFolder = false;
                                    foreach (CBFolder f in targetServer.CBIS.Catalog.Folders)
                                    {
                                        if (f.Name == environment.Folder.Name)
                                        {
                                            foundFolder = true;
                                            targetFolder = f;
                                            break;
                                        }
                                    }
                                    // if not add the folder
                                    if (foundFolder == false)
                                    {
                                        // compute the folder path in the target server
                                        targetReferenceEnvironmentFolder.Path = targetServer.CBIS.Catalog.Path + @"Folders\" + environment.Folder.Name + @"\";
                                        // When no name matches, the target environment folder is
                                        // given a path in the target catalog's form and appended
                                        // to the list. For example, with catalog Path
                                        // "T1\Catalog\" and folder name "Env", the Path becomes
                                        // "T1\Catalog\Folders\Env\".
                                        targetFolder = targetReferenceEnvironmentFolder;
                                        targetServer.CBIS.Catalog.Folders.Add(targetFolder);
                                    }
                                }

                                // targetFolder is resolved again from the target catalog by its
                                // current Path; it is null if no folder in the list has exactly
                                // that path.
                                targetFolder = targetServer
                                    .CBIS
                                    .Catalog
                                    .Folders
                                    .Find(f => f.Path == targetFolder.Path);

                                // refetch the targetEnvironment
                                CBEnvironment.getEnvironment(targetPackageReferencedEnvironmentPath, targetServer);
                            }


                            // deploy the package reference with relative path adjustment
                            method = "deployPackageReferences";
                            // The log text identifies the reference as source
                            // folder\project\package\reference and names the target package path
                            // it is deployed to.
                            msg = "Deploying package reference "
                                + sourceFolder.Name + @"\"
                                + sourceProject.Name + @"\"
                              + sourcePackage.Name + @"\"
                              + sourcePackageReference.Name
                              + " to Package (Path): " + targetPackage.Path;
                            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }

                            // isRelative is true only for ReferenceType.Relative; every other
                            // reference type is deployed as non-relative.
                            bool isRelative = sourcePackageReference.Type == CBReference.ReferenceType.Relative ? true : false;
                            // The reference's own path is mapped to the target server and passed
                            // as the parent path, while the reference object passed in is still
                            // the source one.
                            string targetParentPathReference = sourcePackageReference.Path.Replace(sourceServer.Path, targetServer.Path);
                            // adjust package reference path in the target server
                            
                            sourcePackageReference.deployReference(
                                targetConnection,
                                sourcePackageReference,
                                sourcePackageReference.Environment,
                                targetFolder,
                                targetProject,
                                isRelative,
                                targetPackage,
                                targetParentPathReference);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // method and sourceClass are reset here because they may still hold the longer
                // start text such as "deployPackageReferences for sourcePackage: X". The message
                // becomes "CBCatalogCompare.deployPackageReferences" followed by a newline and
                // "Error Message: " plus the caught message.
                method = "deployPackageReferences";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";

                // Error entries are written without the LogDepth check, so a failure is always
                // recorded before the new exception is thrown.
                level = KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

            // All fields are set again so the completion entry carries Information and Publish
            // whatever happened since the start entry.
            sourceClass = "CBCatalogCompare";
            method = "deployPackageReferences for " + sourcePackage.Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.Information;
            eventtype = ALog.KLogMessage.EventType.Publish;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            return;
        }

        /// <summary>
        /// Deploys the environment references held by each connection of sourcePackage onto
        /// targetPackage. For every non-broken reference it makes sure the environment folder and
        /// the environment exist on the target server, then deploys the reference. The flow mirrors
        /// deployPackageReferences, but it loops over connections and their reference lists, and it
        /// deploys missing environments without passing a folder.
        /// </summary>
        internal void deployPackageConnectionsReferences(CBPackage sourcePackage, CBPackage targetPackage, Font BaseFont)
        {
            // Section 1 - Initialization
            sourceClass = "CBCatalogCompare";
            method = "deployPackageConnectionsReferences for " + sourcePackage.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Information;
            eventtype = ALog.KLogMessage.EventType.Publish;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // As in the other methods, mssc is fixed to true and forwarded unchanged to
                // deployEnvironment.
                bool mssc = true;

                CBServer sourceServer;
                CBServer targetServer;
                CBFolder sourceFolder;
                CBFolder targetFolder;
                SqlConnection targetConnection;
                // The target server and connection are derived from targetPackage's project
                // folder, so targetPackage must already be attached to a project with a folder.
                CBProject sourceProject = sourcePackage.Project;
                CBProject targetProject = targetPackage.Project;
                sourceFolder = sourceProject.Folder;
                targetFolder = targetProject.Folder;
                sourceServer = sourceFolder.Catalog.IS.Server;
                targetServer = targetFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                targetConnection = targetServer.SqlConnection;

            // Section 3 - References
            // Value - by reference relative
            if(sourcePackage.Connections != null && sourcePackage.Connections.Count > 0)
            {
                // Connections are visited in list order; a connection whose References list is
                // null contributes nothing.
                foreach (CBConnection sourcePackageConnection in sourcePackage.Connections)
                {
                    // ---------------------------------------------------------------------
                    // Multiple exist but in the most frequent case there will only be one
                    // ---------------------------------------------------------------------
                    if (sourcePackageConnection.References != null)
                    {
                        // ---------------------------------------------------------------------
                        // There can be multiple parameter references but first set one usually
                        // i.e. the first set, shoudl translate acceptably to target package
                        // connections.  The user should be asked in case of options
                        // ---------------------------------------------------------------------
                        foreach (CBReference sourcePackageConnectionReference in sourcePackageConnection.References)
                        {
                            // A broken reference is skipped with continue, so no folder,
                            // environment or reference work is done for it.
                            if (sourcePackageConnectionReference.Broken == true)
                            {
                                continue;
                            }
                            string sourcePackageConnectionReferenceEnvironmentFolderPath
                                = sourcePackageConnectionReference.Environment.Folder.Path;
                            // The environment folder path is moved to the target server by
                            // swapping the server Path text; for example,
                            // "S1\Catalog\Folders\Env\" becomes "T1\Catalog\Folders\Env\" when the
                            // Paths are "S1\" and "T1\".
                            string targetPackageConnectionReferenceEnvironmentFolderPath
                                = sourcePackageConnectionReferenceEnvironmentFolderPath
                                .Replace(sourceServer.Path, targetServer.Path);
                            // check the folder exists in the target server
                            CBFolder targetEnvironmentFolder = targetServer
                                .CBIS
                                .Catalog
                                .Folders
                                .Find(f => f.Path == targetPackageConnectionReferenceEnvironmentFolderPath);
                            // Only a missing target folder is deployed, and the result of
                            // deployFolder becomes the folder used for the checks that follow.
                            if (targetEnvironmentFolder == null)
                            {
                                method = "deployPackageConnectionsReferences for " + sourcePackage.Name;
                                msg = "Deploying the package connection relative reference environment folder "
                                    + sourcePackageConnectionReference.Environment.Folder.Name;
                                if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                                {
                                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                }

                                // Here the reference's own source folder object is both the
                                // receiver and the folder argument of deployFolder.
                                targetEnvironmentFolder
                                    = sourcePackageConnectionReference
                                    .Environment
                                    .Folder
                                    .deployFolder(
                                    sourceServer,
                                    targetServer,
                                    sourcePackageConnectionReference.Environment.Folder);
                            }

                            // check the package reference environment also exists in the target server
                            // environments list
                            if (targetEnvironmentFolder.Environments == null)
                            {
                                // A null Environments list is replaced by an empty one so later
                                // environment lookups on this folder see a list.
                                targetEnvironmentFolder.Environments
                                    = new List<CBEnvironment>();
                            }

                            // targetFolder
                            // becomes the relative file folder reference
                            targetFolder = targetServer
                                    .CBIS
                                    .Catalog
                                    .Folders
                                    .Find(f => f.Path == targetFolder.Path);

                            // Just before this, targetFolder was re-resolved from the target
                            // catalog by its own Path. Because it is declared outside the loops,
                            // each reference starts from the folder the previous one resolved.
                            string targetPackageConnectionEnvironmentPath
                                = sourcePackageConnectionReference
                                .Environment
                                .Path
                                .Replace(sourceServer.Path, targetServer.Path);

                            // check the environment also has an environment in the target project
                            CBEnvironment targetEnvironment =
                                 CBEnvironment.getEnvironment(targetPackageConnectionEnvironmentPath, targetServer);

                            // The environment is looked up on the target server by its mapped path
                            // through CBEnvironment.getEnvironment, and a null result triggers its
                            // deployment from the source.
                            if (targetEnvironment == null)
                            {
                                string sourceEnvironmentPath
                                    = sourcePackageConnectionReference
                                    .Environment
                                    .Path;

                                // The source environment is fetched from the source server by its
                                // original, unmapped path.
                                CBEnvironment sourcePackageConnectionReferenceEnvironment
                                    = CBEnvironment.getEnvironment(sourceEnvironmentPath, sourceServer);
                                method = "deployPackageConnectionsReferences";
                                msg = "Deploying the relative package connection reference environment "
                                    + sourcePackageConnectionReferenceEnvironment.Name;
                                if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                                {
                                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                }

                                // The environment is deployed through the target connection with a
                                // null folder argument, unlike deployPackageReferences, which
                                // passes the target environment folder. The getEnvironment call
                                // that follows has its result discarded.
                                sourcePackageConnectionReferenceEnvironment.deployEnvironment(
                                    targetConnection,
                                    mssc,
                                    null);
                                // refetch the targetenvironment
                                CBEnvironment.getEnvironment(targetPackageConnectionEnvironmentPath, targetServer);
                            }

                            // deploy the package reference with relative path


                            method = "deployPackageConnectionsReference";
                            // The log text names folder\project\package\reference, the connection
                            // and the target package path.
                            msg = "Deploying package connection reference " +
                                sourceFolder.Name + @"\"
                                + sourceProject.Name + @"\"
                                + sourcePackage.Name + @"\"
                                + sourcePackageConnectionReference.Name
                                + " Package Connection " + sourcePackageConnection.Name
                                + " to Package (Path): " + targetPackage.Path;
                            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                            {
                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                            }

                            // isRelative is true only when the reference type is Relative.
                            bool isRelative = sourcePackageConnectionReference.Type == CBReference.ReferenceType.Relative ? true : false;
                            // The reference path is moved to the target server before
                            // deployReference gets it as the parent path.
                            string targetParentPathReference = sourcePackageConnectionReference.Path.Replace(sourceServer.Path, targetServer.Path);
                            // adjust packageconnectionreference path in the target server
                            sourcePackageConnectionReference.deployReference(
                                targetConnection,
                                sourcePackageConnectionReference,
                                sourcePackageConnectionReference.Environment,
                                targetFolder,
                                targetProject,
                                isRelative,
                                targetPackage,
                                targetParentPathReference);
                        }
                    }
                }
            }

            }
            catch (Exception ex)
            {
                // Error handling matches the other methods: the message is prefixed with
                // "CBCatalogCompare.deployPackageConnectionsReferences", written regardless of
                // LogDepth, and rethrown as a new Exception.
                method = "deployPackageConnectionsReferences";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";

                level = KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

            // The completion entry resets every field because the loop body overwrote method and
            // msg.
            sourceClass = "CBCatalogCompare";
            method = "deployPackageConnectionsReferences for " + sourcePackage.Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.Information;
            eventtype = ALog.KLogMessage.EventType.Publish;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            return;
        }

        /// <summary>
        /// Runs the parameter-literal deployment for each connection of sourcePackage against the
        /// target server. The per-connection work is done by
        /// CBPackage.deployPackageConnectionParameterLiterals, and this method supplies only the
        /// target connection, the mssc flag and an empty value string.
        /// </summary>
        internal void deployPackageConnectionsParameterLiterals(CBPackage sourcePackage, CBPackage targetPackage)
        {
            sourceClass = "CBCatalogCompare";
            method = "deployPackageConnectionsParameterLiterals for " + sourcePackage.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Information;
            eventtype = ALog.KLogMessage.EventType.Publish;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // targetPackage is used only to reach the target server and its SqlConnection; no
                // other part of it is passed on.
                CBProject sourceProject = sourcePackage.Project;
                CBProject targetProject = targetPackage.Project;
                CBFolder sourceFolder = sourceProject.Folder;
                CBFolder targetFolder = targetProject.Folder;
                CBServer sourceServer = sourceFolder.Catalog.IS.Server;
                CBServer targetServer = targetFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;
                // mssc is true for every connection in this pass.
                bool mssc = true;

                // ---------------------------------------------------------------------------------
                // Deploy the package connections Parameters dealing with the value
                // relative by reference
                // ---------------------------------------------------------------------------------
                if (sourcePackage.Connections != null && sourcePackage.Connections.Count > 0)
                {
                    // For each package connection
                    foreach (CBConnection sourcePackageConnection in sourcePackage.Connections)
                    {
                        // A new empty string is passed for each connection, so nothing carries
                        // over from one connection to the next through this argument.
                        string sourcePackageConnectionValue = string.Empty;
                        // The call is made on sourcePackage, so the target side is reached only
                        // through targetConnection.
                        sourcePackage.deployPackageConnectionParameterLiterals(
                            sourcePackageConnection,
                            targetConnection,
                            mssc,
                            sourcePackageConnectionValue);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure in a connection stops the remaining connections, because the loop
                // sits inside the try and the catch rethrows.
                method = "deployPackageConnectionsParameterLiterals";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

            // The completion entry is written only at the required LogDepth, with the fields reset
            // to Information and Publish.
            sourceClass = "CBCatalogCompare";
            method = "deployPackageConnectionsParameterLiterals for " + sourcePackage.Name;
            msg = "Completed";
            level = KLogMessage.LevelType.Information;
            eventtype = ALog.KLogMessage.EventType.Publish;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            return;

        }

        /// <summary>
        /// Deploys one package's connections by running the parameter-literal pass and then the
        /// reference pass. Nothing happens apart from the start and completion logs when
        /// sourcePackage has no connections. The object navigation at the top fails early inside
        /// the try when a project, folder, catalog or server link is null.
        /// </summary>
        internal void deployPackageConnections(CBPackage sourcePackage, CBPackage targetPackage, Font BaseFont)
        {
            sourceClass = "CBCatalogCompare";
            method = "deployPackageConnections for " + sourcePackage.Name;
            msg = "Starting";
            level = KLogMessage.LevelType.Information;
            eventtype = ALog.KLogMessage.EventType.Publish;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                CBProject sourceProject = sourcePackage.Project;
                CBProject targetProject = targetPackage.Project;
                CBFolder sourceFolder = sourceProject.Folder;
                CBFolder targetFolder = targetProject.Folder;
                CBServer sourceServer = sourceFolder.Catalog.IS.Server;
                CBServer targetServer = targetFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;

                // ---------------------------------------------------------------------------------
                // Deploy the package connections including Parameters and value
                // ---------------------------------------------------------------------------------
                if (sourcePackage.Connections != null && sourcePackage.Connections.Count > 0)
                {
                    // The literal pass runs before the reference pass. Both callees repeat the
                    // null and empty check on Connections and write their own start and completion
                    // entries, so a connected package produces three start entries.
                    deployPackageConnectionsParameterLiterals(sourcePackage, targetPackage);

                    // BaseFont is forwarded to the reference pass unchanged.
                    deployPackageConnectionsReferences(sourcePackage, targetPackage, BaseFont);
                }
            }
            catch (Exception ex)
            {
                // A failure in a callee has already been logged and wrapped there, so it is
                // wrapped again here. The final message reads
                // "CBCatalogCompare.deployPackageConnections", a newline, "Error Message:
                // CBCatalogCompare.deployPackageConnectionsReferences", a newline, and "Error
                // Message: " plus the original text.
                method = "deployPackageConnections";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";


                level = KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

            // The fields are reset because the two nested calls left their own method and msg
            // values behind.
            sourceClass = "CBCatalogCompare";
            method = "deployPackageConnections for " + sourcePackage.Name;
            msg = "Completed.";
            level = KLogMessage.LevelType.Information;
            eventtype = ALog.KLogMessage.EventType.Publish;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            return;

        }
        /// <summary>
        /// Deploys each source project connection to the target project. It first deploys the
        /// connection's parameter literals, then every non-broken reference whose ReferenceScope is
        /// ProjectConnection, creating any missing environment folder and environment first.
        /// References are deployed with a null package, so they attach at project level.
        /// </summary>
        internal void deployProjectConnections(CBProject sourceProject, CBProject targetProject)
        {
            sourceClass = "CBCatalogCompare";
            method = "deployProjectConnections for sourceProject: " + sourceProject.Name;
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Publish;
            level = KLogMessage.LevelType.Information;
            if(opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // mssc is true for both the literal deployment and the environment deployments in
                // this method.
                bool mssc = true;

                // targetProjectFolder is reassigned by later lookups inside the loops, so later
                // connections and references use whichever folder the previous iteration resolved.
                CBFolder sourceProjectFolder = sourceProject.Folder;
                CBFolder targetProjectFolder = targetProject.Folder;
                //get the servers from the folder
                CBServer sourceServer = sourceProjectFolder.Catalog.IS.Server;
                // The servers come from the projects' folders, so both projects must already sit
                // in folders of loaded catalogs.
                CBServer targetServer = targetProjectFolder.Catalog.IS.Server;
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                SqlConnection targetConnection = targetServer.SqlConnection;

                    // connections could either be deployed at the project or package level
                    // see if the connection list has any elements
                    if (sourceProject.Connections != null && sourceProject.Connections.Count > 0)
                {
                    // For each project connection
                    foreach (CBConnection sourceProjectConnection in sourceProject.Connections)
                    {

                        // ---------------------------------------------------------------------------------
                        // Deploy the project connections Parameters
                        // It is possible that the connection does not have parameters
                        // ---------------------------------------------------------------------------------
                        sourceProject.deployProjectConnectionParameterLiterals(
                            sourceProjectConnection,
                            targetConnection,
                            mssc,
                            targetProjectFolder.Name);


                        // ---------------------------------------------------------------------------------
                        // Deploy the project connections References
                        // ---------------------------------------------------------------------------------
                        if (sourceProjectConnection.References != null && sourceProjectConnection.References.Count > 0)
                        {

                            // For each project connection reference
                            foreach (CBReference sourceProjectConnectionReference
                                in sourceProjectConnection
                                .References
                                .Where(p => p.ReferenceScope == CBReference.EnumReferenceScope.ProjectConnection))
                            {
                                // ---------------------------------------------------------------------
                                // Relative by value -
                                // and if the target package environment folder doesn't exist
                                // ---------------------------------------------------------------------
                                if (sourceProjectConnectionReference.Broken == false)
                                {
                                    // The environment folder's existence is checked only when its
                                    // Name differs from the target project folder's Name; a
                                    // same-named folder is treated as already present.
                                    if (sourceProjectConnectionReference.Environment.Folder
                                         .Name != targetProjectFolder.Name)
                                    {
                                        // i.e. it is nested and should exist today, but might not
                                        string sourceProjectConnectionReferenceEnvironmentFolderPath
                                         = CBUtil.parsePath(
                                                sourceProjectConnectionReference.Environment.Folder.Path,
                                                "folder") + @"\";
                                        // CBUtil.parsePath with "folder" is applied to the folder
                                        // path, a backslash is appended, and the server Path text
                                        // is then swapped for the target's.
                                        string targetProjectConnectionReferenceEnvironmentFolderPath
                                        = sourceProjectConnectionReferenceEnvironmentFolderPath
                                        .Replace(sourceServer.Path, targetServer.Path);
                                        CBFolder targetProjectConnectionReferenceEnvironmentFolder = targetServer
                                            .CBIS
                                            .Catalog
                                            .Folders
                                            .Find(f => f.Path == targetProjectConnectionReferenceEnvironmentFolderPath);
                                        // When the mapped folder is not in the target catalog
                                        // list, it is deployed from the reference's source folder.
                                        if (targetProjectConnectionReferenceEnvironmentFolder == null)
                                        {
                                            method = "deployProjectConnections for sourceProject: " + sourceProject.Name;
                                            msg = "Deploying the project connection relative reference environment folder "
                                                + sourceProjectConnectionReference.Environment.Folder.Name;
                                            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                                            {
                                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                            }

                                            // The return value of deployFolder is not kept here;
                                            // the lookup that follows reads the catalog list
                                            // again.
                                            sourceProjectConnectionReference.Environment.Folder
                                                 .deployFolder(sourceServer, targetServer, sourceProjectConnectionReference.Environment.Folder);
                                            // refetch the folder
                                            CBFolder targetEnvironmentFolder = targetServer
                                                .CBIS
                                                .Catalog
                                                .Folders
                                                .Find(f => f.Path == sourceProjectConnectionReferenceEnvironmentFolderPath);
                                        }
                                    }

                                    // targetProjectFolder
                                    targetProjectFolder = targetServer
                                            .CBIS
                                            .Catalog
                                            .Folders
                                            .Find(f => f.Path == targetProjectFolder.Path);

                                    // The environment path is mapped from source to target by
                                    // swapping the server Path text, as in the other routines.
                                    string targetProjectConnectionReferenceportEnvironmentPath = sourceProjectConnectionReference.Environment.Path.Replace(sourceServer.Path, targetServer.Path);

                                    // check the project reference environment also has an environment in the target server
                                    // environments list
                                    CBEnvironment targetProjectConnectionReferenceEnvironment
                                            = CBEnvironment.getEnvironment(targetProjectConnectionReferenceportEnvironmentPath, targetServer);
                                    // A null from getEnvironment on the target server means the
                                    // environment has to be deployed, after making sure its folder
                                    // exists.
                                    if (targetProjectConnectionReferenceEnvironment == null)
                                    {
                                        string sourceEnvironmentFolderPath
                                            = sourceProjectConnectionReference.Environment.Folder.Path
                                            .Replace(sourceServer.Path, targetServer.Path);
                                        // The folder check here goes through CBFolder.getFolder on
                                        // the target server rather than the catalog's in-memory
                                        // list.
                                        CBFolder targetEnvironmentFolder
                                            = CBFolder.getFolder(sourceEnvironmentFolderPath, targetServer);
                                        if (targetEnvironmentFolder == null)
                                        {
                                            // The source folder object is fetched by its unmapped
                                            // path from the source server.
                                            CBFolder sourceEnvironmentFolder
                                                = CBFolder.getFolder(
                                                    sourceProjectConnectionReference.Environment.Folder.Path,
                                                    sourceServer);
                                            CBFolder targetEnvironmentTargetFolder
                                               = CBFolder.getFolder(sourceProjectConnectionReference.Environment.Folder.Path
                                               .Replace(sourceServer.Name, targetServer.Name),
                                                   targetServer);

                                            method = "deployProjectConnections for sourceProject: " + sourceProject.Name;
                                            msg = "Deploying the relative project connectionreference target environment folder "
                                                + sourceEnvironmentFolder.Name;
                                            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                                            {
                                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                            }

                                            // After the folder is deployed, targetProjectFolder is
                                            // re-resolved by its Path from the target catalog
                                            // list.
                                            sourceEnvironmentFolder.deployFolder(
                                                sourceServer,
                                                targetServer,
                                                sourceEnvironmentFolder);
                                            // refetch the folder
                                            // targetProjectFolder becomes the relative file folder reference
                                            targetProjectFolder = targetServer
                                                .CBIS
                                                .Catalog
                                                .Folders
                                                .Find(f => f.Path == targetProjectFolder.Path);
                                            string targetEnvironmentPath
                                                = sourceProjectConnectionReference
                                                .Environment
                                                .Folder
                                                .Path
                                                .Replace(sourceServer.Path, targetServer.Path);
                                            CBFolder targetEnvironmentFolder2
                                                = CBFolder.getFolder(targetEnvironmentPath, targetServer);
                                        }

                                        // Deploy the environment for the environment referenced by the source project
                                        CBEnvironment sourceProjectConnectionReferenceEnvironment
                                            = CBEnvironment.getEnvironment(sourceProjectConnectionReference.Environment.Path, sourceServer);
                                        // The source environment is fetched from the source server
                                        // by its original path before deployment.
                                        method = "deployProjectConnections for sourceProject: " + sourceProject.Name;
                                        msg = "Deploying the relative project reference environment "
                                            + sourceProjectConnectionReferenceEnvironment.Name;
                                        // This entry is written without the LogDepth check, so it
                                        // appears at every logging depth whenever an environment
                                        // is deployed here.
                                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                        // The folder argument is the reference's
                                        // Environment.Folder, a source-side object, whereas
                                        // deployPackageReferences passes a target folder.
                                        sourceProjectConnectionReferenceEnvironment.deployEnvironment(targetConnection, mssc, sourceProjectConnectionReference.Environment.Folder);
                                        // refetch the targetFolder
                                        targetProjectFolder = targetServer
                                            .CBIS
                                            .Catalog
                                            .Folders
                                            .Find(f => f.Path == targetProjectFolder.Path);

                                        // refetch the targetEnvironment
                                        CBEnvironment.getEnvironment(targetProjectConnectionReferenceportEnvironmentPath, targetServer);
                                    }

                                    // deploy the package reference with relative path
                                    method = "deployProjectConnections for sourceProject: " + sourceProject.Name;
                                    // The log text is built from the source project folder, the
                                    // reference's project, the reference, the connection and the
                                    // target project path.
                                    msg = "Deploying project connection reference "
                                        + sourceProjectFolder.Name + @"\"
                                        + sourceProjectConnectionReference.Project.Name + @"\"
                                        + sourceProjectConnectionReference.Name + " Project Connection"
                                        + sourceProjectConnection.Name
                                        + " to Project (Path): " + targetProject.Path;
                                    if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
                                    {
                                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                    }

                                    // Only ReferenceType.Relative gives isRelative true.
                                    bool isRelative = sourceProjectConnectionReference.Type == CBReference.ReferenceType.Relative ? true : false;
                                    // The reference path is moved to the target server, and the
                                    // package argument below is null because these references
                                    // belong to a project connection.
                                    string targetParentPathReference = sourceProjectConnectionReference.Path.Replace(sourceServer.Path, targetServer.Path);
                                    // adjust project connection reference path in the target server
                                    sourceProjectConnectionReference.deployReference(
                                        targetConnection,
                                        sourceProjectConnectionReference,
                                        sourceProjectConnectionReference.Environment,
                                        targetProjectFolder,
                                        targetProject,
                                        isRelative,
                                        null,
                                        targetParentPathReference);
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The error is logged whatever the LogDepth is and rethrown as a new Exception
                // whose message starts with "CBCatalogCompare.deployProjectConnections".
                method = "deployProjectConnections";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";


                level = KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new System.Exception(msg);
            }

            // The completion entry resets all shared fields before writing.
            sourceClass = "CBCatalogCompare";
            method = "deployProjectConnectionsfor sourceProject: " + sourceProject.Name;
            msg = "Completed.";
            eventtype = ALog.KLogMessage.EventType.Publish;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return;
        }

        /// <summary>
        /// Deploys the source folder at sourcePath to targetServer, then its environments and its
        /// projects. When replace is true, it first deletes the target folder at targetFolderPath.
        /// The target server's model is refreshed only when the source folder has projects.
        /// targetFolderPath is used only for the delete and the start log, and startTime only for
        /// the refresh.
        /// </summary>
        public void DeployFolderAll(string sourcePath, string targetFolderPath,
            CBServer sourceServer, CBServer targetServer,
            int targetServerIndex, bool populateProjects, Font BaseFont, DateTime startTime,
            bool replace = false)
        {
            sourceClass = "CBCatalogCompare";
            method = "DeployFolderAll";
            // The start entry records both paths, both server names and the target server index.
            msg = "Starting for sourcePath: " + sourcePath
                + " targetPath: " + targetFolderPath
                + " sourceServer: " + sourceServer.Name
                + " targetServer: " + targetServer.Name
                + " targetServerIndex: " + targetServerIndex.ToString();
            eventtype = ALog.KLogMessage.EventType.Publish;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // Both connections are opened only when their State is not Open, and this method
                // leaves them open when it ends.
                SqlConnection sourceConnection = sourceServer.SqlConnection;
                if (sourceConnection.State != System.Data.ConnectionState.Open)
                {
                    sourceConnection.Open();
                }

                SqlConnection targetConnection = targetServer.SqlConnection;
                if (targetConnection.State != System.Data.ConnectionState.Open)
                {
                    targetConnection.Open();
                }

                // With replace set, the whole target folder is deleted through DeleteFolderAll
                // before anything is deployed, and the target server index and BaseFont are passed
                // along.
                if (replace)
                {
                    DeleteFolderAll(targetFolderPath, targetServerIndex, targetServer, BaseFont);
                }

                CBFolder targetFolder;

                // The source root folder must be in the source catalog list with exactly
                // sourcePath. Otherwise Find yields null, and the deployFolder call below throws
                // NullReferenceException, which the catch logs and wraps.
                CBFolder sourceRootFolder = sourceServer
                    .CBIS
                    .Catalog
                    .Folders
                    .Find(f => f.Path == sourcePath);

                // deploy the folder
                targetFolder = sourceRootFolder
                .deployFolder(
                sourceServer,
                targetServer,
                sourceRootFolder);
                // Environments are deployed only when the source folder has some, and the folder
                // returned by deployFolderEnvironments replaces targetFolder for the project step.
                if (sourceRootFolder.Environments != null && sourceRootFolder.Environments.Count > 0)
                {
                    targetFolder = deployFolderEnvironments(sourceRootFolder, targetFolder);
                }
                // Projects are deployed only when the source folder has some; populateProjects,
                // BaseFont and replace are forwarded unchanged.
                if (sourceRootFolder.Projects != null && sourceRootFolder.Projects.Count > 0)
                {
                    deployFolderProjects(sourceRootFolder, targetFolder, populateProjects, BaseFont, replace);
                    // The refresh runs through targetConnection with
                    // CATALOGBASE_APPLICATION.Other, and only after projects are deployed, so a
                    // folder without projects is not refreshed here.
                    refreshCBServer(targetConnection, targetServer, populateProjects, BaseFont, startTime, CBCatalog.CATALOGBASE_APPLICATION.Other);
                }
            }
            catch (Exception ex)
            {
                // The error message is built as "CBCatalogCompare.deployFolderAll", a newline,
                // "Error Message: " and the caught message, then logged at every depth and
                // rethrown.
                method = "deployFolderAll";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
                
                level = KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            // Only msg, level and eventtype are set here. sourceClass and method keep the values
            // last assigned to them, which the calls in the try block may have changed.
            msg = "Completed";
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Project)
            {
                level = KLogMessage.LevelType.Information;
                eventtype = ALog.KLogMessage.EventType.Publish;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Package);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

    }

}
