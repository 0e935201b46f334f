/*
 * Links the catalog's flat lists (References, ReferenceMappings, Parameters, Connections,
 * Projects, Packages) into an object tree. References are attached to their projects, connections
 * and packages. Mappings go to their parent references and per-project supersets, parameters to
 * projects and project connections, and packages to projects. Every method follows one pattern: a
 * start log entry, the work inside try, an Error entry plus a rethrown Exception on failure, then
 * a completion entry, all through the class-wide method, msg, level, eventtype and klm fields.
 * Order matters: project connections are searched through project.Connections, which
 * AssignProjectConnections fills, and later steps read the Project values that
 * AssignReferencesToScopedLists sets on references.
 */
using ALog;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CatalogBase
{
    public partial class CBCatalog
    {
        #region methods
        /// <summary>
        /// Visits References sorted by ProjectId, then ReferenceScope, then EnvironmentId. Each id
        /// (-1 meaning none) is resolved into a folder, project, package or environment object and
        /// stored back on the reference. The reference is then added to the list of the owner named
        /// by its ReferenceScope. Lookups are nested: the project is found through its folder, the
        /// package through the project, and the environment through its folder. A reference with a
        /// child id set but a parent id of -1 therefore throws, and the catch below reports it.
        /// </summary>
        private void AssignReferencesToScopedLists()
        {
            // These fields are shared by the whole class, so each method sets them before building
            // a KLogMessage. Any method that runs in between overwrites them.
            method = "AssignReferencesToScopedLists";
            msg = "Starting";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                // The start entry is written only when the configured depth is Medium or deeper.
                // The entry itself is always tagged LogDepth.Low.
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
            // Holds the path of the reference being processed, so an error message can name it. If
            // the failure happens before the first reference is reached, it stays empty.
            string refforerr = string.Empty;
            try
            {
                // When References is null or empty, nothing is assigned and only the start and
                // completion entries are written.
                if (References != null && References.Count > 0)
                {
                    //sort by ProjId, Scope
                    foreach (var reference in References.OrderBy(r => r.ProjectId).ThenBy(r => r.ReferenceScope).ThenBy(r => r.EnvironmentId))
                    {                       
                        // Set first, so the text reflects the current reference if any lookup
                        // below throws.
                        refforerr = string.Format("referencePath: {0}", reference.Path);
                        CBFolder projFolder = null;
                        // -1 is the sentinel for "no folder", so projFolder stays null and any
                        // later lookup through it throws.
                        if (reference.ProjectFolderId != -1)
                        {
                            projFolder = getFolderById(reference.ProjectFolderId);
                        }
                        CBProject project = null;
                        if (reference.ProjectId != -1)
                        {
                            // Requires ProjectFolderId to be set whenever ProjectId is, because
                            // the project is searched for inside projFolder.
                            project = projFolder.getProjectById(reference.ProjectId);
                            reference.Project = project;
                        }
                        CBPackage package = null;
                        if (reference.PackageId != -1)
                        {
                            package = project.getPackageById(reference.PackageId);
                            // Requires ProjectId to be set, because the package is looked up
                            // through project.
                            reference.Package = package;
                        }
                        CBFolder envFolder = null;
                        if (reference.EnvironmentFolderId != -1)
                        {
                            envFolder = getFolderById(reference.EnvironmentFolderId);
                            // The folder name is copied onto the reference. Broken references get
                            // it a second time in BrokenEnvironmentFolderName.
                            reference.EnvironmentFolderName = envFolder.Name;
                            if (reference.Broken)
                            {
                                reference.BrokenEnvironmentFolderName = envFolder.Name;
                            }
                        }
                        CBEnvironment environment = null;
                        if (reference.EnvironmentId != -1)
                        {
                            // Requires EnvironmentFolderId, since envFolder is null when that id
                            // is -1.
                            environment = envFolder.getEnvironmentById(reference.EnvironmentId);
                            reference.Environment = environment;
                        }
                        #region assign References to Parent using Scope as the organizing principle
                        // Reset for every reference. They hold the connection found by name within
                        // the owner's list, or the fallback.
                        CBConnection projectConnection = null;
                        CBConnection packageConnection = null;
                        CBConnection finalConnection = null;
                        // Project and Package scopes append to the owner's References list, and
                        // the two connection scopes append to a connection's list. Any other
                        // ReferenceScope value matches no case, so the reference is resolved above
                        // but attached nowhere.
                        switch (reference.ReferenceScope)
                        {
                            case CBReference.EnumReferenceScope.Project:
                                {
                                    // Lists are created lazily on the first reference for an
                                    // owner. No duplicate check is made, so the same reference
                                    // object appearing twice in References is added twice.
                                    if (project.References == null)
                                    {
                                        project.References = new List<CBReference>();
                                    }
                                    project.References.Add(reference);
                                    break;
                                }
                            // A project-connection reference is attached to the project's own
                            // connection object with the same name when one exists, so references
                            // for that connection gather on a single object.
                            case CBReference.EnumReferenceScope.ProjectConnection:
                                {
                                    // project.Connections is filled by AssignProjectConnections.
                                    // If it is null, the search is skipped and the fallback below
                                    // is used.
                                    if (project.Connections != null)
                                    {
                                        for (int i = 0; i <= project.Connections.Count - 1; i++)
                                        {
                                            // Match is by exact, case-sensitive string equality of
                                            // Name, and the first match wins. Requires
                                            // reference.Connection to be non-null once the project
                                            // has connections.
                                            if (project.Connections[i].Name == reference.Connection.Name)
                                            {
                                                projectConnection = project.Connections[i];
                                                break;
                                            }
                                        }
                                    }
                                    // With no project connection of that name, the reference is
                                    // attached to its own Connection object instead.
                                    if (projectConnection == null)
                                    {
                                        projectConnection = reference.Connection;
                                    }
                                    // When project.Connections was null, reference.Connection was
                                    // never dereferenced and may be null here. In that case the
                                    // guard leaves the reference unattached.
                                    if (projectConnection != null)
                                    {
                                        if (projectConnection.References == null)
                                        {
                                            projectConnection.References = new List<CBReference>();
                                        }
                                        projectConnection.References.Add(reference);
                                        finalConnection = projectConnection;
                                    }
                                    break;
                                }
                            // Package is null when PackageId is -1, so a Package-scope reference
                            // needs a resolved PackageId.
                            case CBReference.EnumReferenceScope.Package:
                                {
                                    if (package.References == null)
                                    {
                                        package.References = new List<CBReference>();
                                    }
                                    package.References.Add(reference);
                                    break;
                                }
                            // For a package-connection reference, the match is sought in
                            // package.Connections and, when found, the reference ends up both in
                            // that connection's list and in its package's References list.
                            case CBReference.EnumReferenceScope.PackageConnection:
                                {
                                    if (package.Connections != null)
                                    {
                                        // Same first-match, case-sensitive Name search as in the
                                        // project case, but over the package's connections.
                                        for (int j = 0; j <= package.Connections.Count - 1; j++)
                                        {
                                            if (package.Connections[j].Name == reference.Connection.Name)
                                            {
                                                packageConnection = package.Connections[j];
                                                break;
                                            }
                                        }
                                    }
                                    // No match in the package: the reference falls back to its own
                                    // Connection but, unlike the project-connection case, is not
                                    // added to any list.
                                    if (packageConnection == null)
                                    {
                                        packageConnection = reference.Connection;
                                    }
                                    else
                                    {
                                        // Reached only when a same-named package connection was
                                        // found.
                                        if (packageConnection.References == null)
                                        {
                                            packageConnection.References = new List<CBReference>();
                                        }
                                        packageConnection.References.Add(reference);
                                        // Requires packageConnection.Package and its Connections
                                        // to be set, and searches them by the same name to get the
                                        // connection whose Package receives the reference.
                                        for (int k = 0; k <= packageConnection.Package.Connections.Count - 1; k++)
                                        {
                                            if (packageConnection.Package.Connections[k].Name == reference.Connection.Name)
                                            {
                                                finalConnection = packageConnection.Package.Connections[k];
                                                break;
                                            }
                                        }
                                        // finalConnection stays null if no name matches in the
                                        // loop above, and the next access then throws into the
                                        // catch.
                                        if (finalConnection.Package.References == null)
                                        {
                                            finalConnection.Package.References = new List<CBReference>();
                                        }
                                        finalConnection.Package.References.Add(reference);
                                    }
                                    break;
                                }
                        }
                        #endregion assign References to Parent using Scope as the organizing principle
                    }
                }
            }
            catch (Exception ex)
            {
                // Error entries are written regardless of LogDepth. The rethrown Exception carries
                // only msg, so callers get the message text and reference path but not the
                // original exception type or stack.
                method = "AssignReferencesToScopedLists";
                sourceClass = "CBCatalog";
                msg = String.Format("\n{0}.{1}.Error Message: {2}\n{3}", sourceClass, method, ex.Message, refforerr);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Visual;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "AssignReferencesToScopedLists";
            // The number in this message is Environments.Count, or "0" when Environments is null.
            msg = "Completed. Added " + ((Environments == null) ? "0" : Environments.Count.ToString()) + " references";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
        }
        /// <summary>
        /// Visits ReferenceMappings sorted by project, scope and environment. For each one it finds
        /// the parent reference, appends the mapping to that parent, and makes sure the parent's
        /// project holds a CBReferenceSuperset for the parent's scope. A new superset is seeded
        /// with the parent. For an existing superset, the parent is offered through
        /// returnDedupeReference and AddReference. Relies on parent.Project being set, which
        /// AssignReferencesToScopedLists does for references whose ProjectId isn't -1.
        /// </summary>
        private void AssignReferenceMappings()
        {
            method = "AssignReferencedMappings";
            msg = "Starting";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
            int refmapCount = 0;
            int refSupersets = 0;
            string refforerr = string.Empty;
            try
            {
                // All four conditions are required. Without references or without mappings, no
                // mapping is attached.
                if (References != null && References.Count > 0 && ReferenceMappings != null && ReferenceMappings.Count > 0)
                {
                    foreach (var referencemapping in ReferenceMappings.OrderBy(rm => rm.ProjectId).ThenBy(rm => rm.ReferenceMappingScope).ThenBy(rm => rm.EnvironmentId))
                    {
                        // Reads the mapping's Reference, so a mapping with a null Reference throws
                        // here before the parent search.
                        CBProject project = referencemapping.Reference.Project;
                        // Find returns the first reference in list order matching all six keys, or
                        // null. Example: a mapping with ReferenceId 7, ProjectId 3, EnvironmentId
                        // 2, scope Project, PackageId -1 and a given ConnectionName matches only a
                        // reference with those same six values; one differing key leaves parent
                        // null.
                        CBReference parent = (CBReference)References.Find(r => r.ReferenceId == referencemapping.ReferenceId
                            && r.ProjectId == referencemapping.ProjectId 
                            && r.EnvironmentId == referencemapping.EnvironmentId 
                            && r.ReferenceScope == referencemapping.ReferenceMappingScope  
                            && r.ConnectionName == referencemapping.ConnectionName 
                            && r.PackageId == referencemapping.PackageId);
                        // A mapping with no parent is skipped without any log entry.
                        if (parent != null)
                        {
                            if (parent.ReferenceMappings == null)
                            {
                                parent.ReferenceMappings = new List<CBReferenceMapping>();
                            }
                            parent.ReferenceMappings.Add(referencemapping);
                            //add ref to supersets
                            CBReferenceSuperset refSuperset = null;
                            CBReferenceSuperset refSupersetFound = null;
                            // The parent's path is handed to the superset constructor together
                            // with its project, scope and package ids.
                            string refPathFromPath = parent.Path;
                            # region null ref supersets list on the project
                            // The first mapping for a project with no supersets list creates the
                            // list and a superset seeded with the parent, so no dedupe is needed.
                            if (parent.Project.ReferenceSupersets == null)
                            {
                                parent.Project.ReferenceSupersets = new List<CBReferenceSuperset>();
                                refSuperset = new CBReferenceSuperset(parent.ProjectId, parent.ReferenceScope, parent, _opt, refPathFromPath, parent.PackageId);
                                parent.Project.ReferenceSupersets.Add(refSuperset);
                            }
                            else
                            #endregion null ref supersets list on the project
                            {
                                # region check project i.e. we need a scoped superset
                                bool projectExistsInSupersets = false;
                                // The loop has no break, so if several supersets share the
                                // ProjectId and Scope, the last one found is used.
                                foreach (CBReferenceSuperset item in parent.Project.ReferenceSupersets)
                                {
                                    if (item.ProjectId == parent.ProjectId && item.Scope == parent.ReferenceScope)
                                    {
                                        projectExistsInSupersets = true;
                                        refSupersetFound = item as CBReferenceSuperset;
                                    }
                                }
                                if (!projectExistsInSupersets)
                                #endregion check project i.e. we need a scoped superset
                                {
                                    # region null ref supersets list at the scope project level i.e. not search is appropriate
                                    if (parent.Project.ReferenceSupersets.Where(rss => rss.Scope == parent.ReferenceScope) == null)
                                    {
                                        parent.Project.ReferenceSupersets = new List<CBReferenceSuperset>();
                                    }
                                    #endregion null ref supersets list at the scope project level i.e. not search is appropriate
                                    //Create a new superset when: if project or Scope not in supersets
                                    refSuperset = new CBReferenceSuperset(parent.ProjectId, parent.ReferenceScope, parent, _opt, refPathFromPath, parent.PackageId);
                                    // Appended next to the project's existing supersets, so a
                                    // project can hold one superset per reference scope.
                                    parent.Project.ReferenceSupersets.Add(refSuperset);
                                }
                                else
                                {
                                    //project already exists in References.Project.ReferenceSupersets - so try dedupe and add it to the superset
                                    refSuperset = refSupersetFound;
                                    // The parent is added to the existing superset only when
                                    // returnDedupeReference returns a non-null value.
                                    if (refSuperset.returnDedupeReference(parent) != null)
                                    {
                                        refSuperset.AddReference(parent);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Same error path as the other methods: Error entry regardless of depth, then a
                // new Exception holding only the formatted text.
                method = "AssignReferencedMappings";
                sourceClass = "CBCatalog";
                msg = String.Format("\n{0}.{1} for {2} - Error Message: {3}\n", sourceClass, method, refforerr, ex.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Visual;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "AssignReferencedMappings";
            // The counts are formatted into the completion text, which is logged only at Medium
            // depth or deeper.
            msg = String.Format("Completed. - Added {0} project reference mapping(s) to {1} reference(s)", refmapCount.ToString(), refSupersets.ToString());
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            { 
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
        }
        /// <summary>
        /// For each parameter whose ValueState is Referenced, ensures its
        /// ValuesEverywhereReferences list exists. It then adds one CBValueEverywhereReference for
        /// the parameter's Reference unless an entry with an equal Reference is already there, so
        /// running it again doesn't add a second entry for the same reference.
        /// </summary>
        private void AssignParameterValuesEverywhere()
        {
            method = "AssignParameterValuesEverywhere";
            msg = "Starting";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
            try
            {
                // The loop doesn't read References or ReferenceMappings, yet all three lists must
                // be non-empty for any parameter to be processed.
                if (Parameters != null && Parameters.Count > 0 && References != null && References.Count > 0 && ReferenceMappings != null && ReferenceMappings.Count > 0)
                {
                    //iterate through Values
                    foreach (var param in Parameters.Where(p=>p.ValueState == CBParameter.ParameterValueState.Referenced))
                    {
                        //initialize/reference the collection
                        if (param.ValuesEverywhereReferences == null)
                        {
                            // Created even for a parameter with no Reference, so such a parameter
                            // ends up with an empty list.
                            param.ValuesEverywhereReferences = new List<CBValueEverywhereReference>();
                        }
                        //check that there are VE references eligible to add now/already present
                        CBValueEverywhereReference valueEverywhereReference = null;
                        if (param.ValuesEverywhereReferences.Count > 0)
                        {
                            // Equality is whatever CBReference.Equals defines. An existing entry
                            // with a null Reference would throw here.
                            valueEverywhereReference = (CBValueEverywhereReference)param.ValuesEverywhereReferences
                                .Find(ve => ve.Reference.Equals(param.Reference));
                        }
                        // Skips parameters that already have an entry for this Reference, and
                        // those with no Reference at all.
                        if (valueEverywhereReference == null && param.Reference != null)
                        {
                            //assign the reference
                            string parampath = string.Format("{0}Reference\\{1}\\", Path, param.Reference.Name);
                            // Example: with catalog Path "Cat\" and a reference named "Env1",
                            // parampath is "Cat\Reference\Env1\". Path is expected to end with a
                            // separator, because none is inserted before "Reference".
                            param.ValuesEverywhereReferences.Add(new CBValueEverywhereReference(_opt, param, parampath));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "AssignParameterValuesEverywhere";
                sourceClass = "CBCatalog";
                msg = String.Format("\n{0}.{1}.Error Message: {2}", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Visual;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "AssignParameterValuesEverywhere";
            msg = "Completed.";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
        }
        /// <summary>
        /// Attaches each Project-scoped connection in Connections to the project with the same
        /// ProjectId. Connections of other scopes are ignored. There is no check for existing
        /// entries, so calling it twice adds each connection twice.
        /// </summary>
        private void AssignProjectConnections()
        {
            method = "AssignProjectConnections";
            msg = "Starting";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }

            try
            {
                // Projects isn't null-checked. If it is null while project-scoped connections
                // exist, the loop throws and is reported by the catch.
                if (Connections != null)
                {
                    //iterate through connection manager
                    foreach (var projectConnection in Connections.Where(pc =>pc.Scope == CBConnection.ConnectionManagerScope.Project))
                    {
                        bool addprojectconnection = false;
                        //iterate through connection projects
                        foreach (var project in Projects.Where(p => p.ProjectId == projectConnection.ProjectId))
                        {
                            // The Where filter already restricts to matching ids, so the first
                            // project reached sets the flag.
                            if (project.ProjectId == projectConnection.ProjectId)
                            {
                                addprojectconnection = true;
                            }
                            if (addprojectconnection)
                            {
                                //initialize/reference the collection
                                if (project.Connections == null)
                                {
                                    project.Connections = new List<CBConnection>();
                                }
                                //assign the connection
                                project.Connections.Add(projectConnection);
                                // Stops after the first matching project, so if two projects share
                                // a ProjectId, only the first in list order receives the
                                // connection.
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "AssignProjectConnections";
                sourceClass = "CBCatalog";
                msg = String.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Visual;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "AssignProjectConnections";
            msg = "Completed.";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }      
        }
        /// <summary>
        /// Walks Projects in ProjectId order and appends every parameter with the same ProjectId
        /// and a Project ParameterScope to that project's Parameters list. Parameters with any
        /// other scope are left for other methods.
        /// </summary>
        private void AssignProjectParameters()
        {
            method = "AssignProjectParameters";
            msg = "Starting";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
            // parambuilder counts parameters added and projectsProcessed counts every project
            // visited. Example: two projects, the first with three Project-scope parameters and
            // one ProjectConnection parameter, gives "Added 3 project parameter(s) to 2
            // project(s)".
            int parambuilder = 0;
            int projectsProcessed = 0;
            try
            {
                if (Projects != null && Projects.Count > 0)
                {
                    foreach (var project in Projects.OrderBy(p => p.ProjectId))
                    {
                        if (Parameters != null && Parameters.Count > 0)
                        {
                            bool assignParameter = false;
                            foreach (var parameter in from p in Parameters where p.ProjectId == project.ProjectId select p)
                            {
                                if (parameter.ParameterScope == CBReference.EnumReferenceScope.Project)
                                {
                                    // Always true here, because the query already filtered on
                                    // ProjectId.
                                    if (parameter.ProjectId == project.ProjectId)
                                    {
                                        assignParameter = true;
                                    }
                                    if (assignParameter)
                                    {
                                        //initialize the collection
                                        if (project.Parameters == null)
                                        {
                                            project.Parameters = new List<CBParameter>();
                                        }
                                        //assign the parameter
                                        parambuilder++;
                                        project.Parameters.Add(parameter);
                                        {
                                            method = "AssignProjectParameters";
                                            // The message names the folder in brackets and then
                                            // the project. It is built before the depth check, so
                                            // project.Folder must be non-null even when nothing is
                                            // logged.
                                            msg = String.Format("Added {0} project parameter to [{2}].{1} project", parameter.Name, project.Name, project.Folder.Name);
                                            level = KLogMessage.LevelType.Normal;
                                            eventtype = KLogMessage.EventType.Visual;
                                            // Per-parameter entries are written only at High
                                            // depth, one level above the start and completion
                                            // entries.
                                            if (_opt.LogDepth >= CBOptions.LogLevelDepth.High)
                                            {
                                                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                                                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                            }
                                        }
                                        // Reset so the next parameter is evaluated on its own.
                                        assignParameter = false;
                                    }
                                }
                            }
                        }
                        // Counted even when Parameters is null or nothing matched, so this equals
                        // the number of projects.
                        projectsProcessed++;
                    }
                }
            }
            catch (Exception ex)
            {
                method = "AssignProjectParameters";
                sourceClass = "CBCatalog";
                msg = String.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Visual;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "AssignProjectParameters";
            msg = String.Format("Completed. - Added {0} project parameter(s) to {1} project(s)", parambuilder.ToString(), projectsProcessed.ToString());
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
        }
        /// <summary>
        /// Assign to Project Connections Parameters
        /// </summary>
        private void AssignProjectConnectionParameters()
        {
            // For every Project-scoped connection already attached to a project, this adds each
            // ProjectConnection-scoped parameter whose project matches, whose IsCM is true and
            // whose Connection.Name equals the connection's name. It depends on
            // AssignProjectConnections having filled project.Connections first. Projects is used
            // without a null check.
            method = "AssignProjectConnectionParameters";
            msg = "Starting";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
            int pcparambuilders = 0;
            int pps = 0;
            int cs = 0;
            try
            {
                //connections should be a child of project
                foreach (var project in Projects)
                {
                    if (project.Connections != null)
                    {
                        // Only connections whose Scope is Project are visited, even though
                        // project.Connections may hold others.
                        foreach (var connection in from pc in project.Connections where pc.Scope == CBConnection.ConnectionManagerScope.Project select pc)
                        {
                            if (Parameters != null)
                            {
                                bool addPROJCONparameter = false;
                                foreach (var parameter in from cp in Parameters where cp.ParameterScope == CBReference.EnumReferenceScope.ProjectConnection select cp)
                                {
                                    // Requires parameter.Project to be set on every
                                    // ProjectConnection-scoped parameter, otherwise this throws.
                                    if (parameter.Project.ProjectId == project.ProjectId)
                                    {
                                        // Name comparison is exact and case-sensitive. Parameters
                                        // with IsCM false are never attached, even when the name
                                        // matches.
                                        if (parameter.ParameterScope == CBReference.EnumReferenceScope.ProjectConnection && parameter.IsCM && connection.Name == parameter.Connection.Name)
                                        {
                                            addPROJCONparameter = true;
                                        }
                                        if (addPROJCONparameter)
                                        {
                                            //initialize the collection
                                            if (connection.Parameters == null)
                                            {
                                                connection.Parameters = new List<CBParameter>();
                                            }
                                            //assign the parameter
                                            pcparambuilders++;
                                            connection.Parameters.Add(parameter);
                                            // Reset so each parameter is judged on its own
                                            // conditions.
                                            addPROJCONparameter = false;
                                        }
                                    }
                                }
                                // pps counts connections visited while Parameters was non-null. cs
                                // below counts every connection visited.
                                pps++;
                            }
                            cs++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "AssignProjectConnectionParameters";
                sourceClass = "CBCatalog";
                msg = String.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Visual;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "AssignProjectConnectionParameters";
            // {0} is filled from pcparambuilders, {1} from cs and {2} from pps. Example: two
            // projects with one project connection each and three matching parameters gives "Added
            // 3 project parameters to 2 connection(s) 2 project(s)".
            msg = String.Format("Completed. - Added {0} project parameters to {2} connection(s) {1} project(s)", pcparambuilders.ToString(), cs.ToString(), pps.ToString());
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
        }
        /// <summary>
        /// Matches Packages to Projects
        /// </summary>
        private void AssignPackages()
        {
            // For each project, appends every package whose Project.ProjectId equals that
            // project's id. Every package needs a non-null Project, or the filter throws. Projects
            // sharing a ProjectId each receive the same packages, and a second call adds them
            // again.
            method = "AssignPackages";
            msg = "Starting";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
            // parambuilder counts packages added, and projectsProcessed counts every project
            // visited, including those with no packages.
            int parambuilder = 0;
            int projectsProcessed = 0;
            try
            {
                if (Projects != null)
                {
                    //iterate through projects
                    foreach (CBProject project in Projects)
                    {
                        //see if we can find the project package.
                        bool assignPackage = false;
                        if (Packages != null)
                        {
                            foreach (var package in Packages.Where(pkg => pkg.Project.ProjectId == project.ProjectId))
                            {
                                // Always true here, since the Where filter already matched the
                                // ProjectId.
                                if (package.Project.ProjectId == project.ProjectId)
                                {
                                    assignPackage = true;
                                }
                                if (assignPackage)
                                {
                                    //initialize the collection
                                    if (project.Packages == null)
                                    {
                                        project.Packages = new List<CBPackage>();
                                    }
                                    //assign the package
                                    parambuilder++;
                                    project.Packages.Add(package);
                                    assignPackage = false;
                                }
                            }
                        }
                        projectsProcessed++;
                    }
                }
            }
            catch (Exception ex)
            {
                method = "AssignPackages";
                sourceClass = "CBCatalog";
                // The figures labelled Packages.Count and Projects.Count are the progress counters
                // at the moment of failure, not the sizes of the lists.
                msg = String.Format("\n{0}.{1}.Error Message: {2} - Packages.Count: {3} Projects.Count: {4}", sourceClass, method, ex.Message, parambuilder.ToString(), projectsProcessed.ToString());
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Visual;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "AssignPackages";
            // Example: three projects and five packages, each belonging to one of them, log
            // "Completed. Added 5 packages to 3 projects".
            msg = "Completed. Added " + parambuilder.ToString() + " packages to " + projectsProcessed.ToString() + " projects";
            level = KLogMessage.LevelType.Normal;
            eventtype = KLogMessage.EventType.Visual;
            {
                if (_opt.LogDepth >= CBOptions.LogLevelDepth.Medium)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype, KLogMessage.LogDepth.Low);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
            }
        }
        #endregion methods
    }
}
