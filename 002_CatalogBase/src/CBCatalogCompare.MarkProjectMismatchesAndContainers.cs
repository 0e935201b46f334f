/*
 * Propagates comparison results upward through a server's catalog tree and resets them before a
 * new comparison. The mark methods each scan one kind of child: project parameters, project-scoped
 * references and their mappings, project-scoped connections, or a mapping's environment variable.
 * For each item whose Comparison.Matched is false, they call
 * SetAllParentObjectComparisonContainsMismatch, which recurses along the Parent chain and sets
 * ContainsMismatch on each ancestor it can resolve. setContainerComparison separately derives
 * ContainerMatched flags top-down, and clearComparisonMatches sets Matched and Compared back to
 * false. Logging goes through the shared fields method, msg, level, eventtype and klm, so nested
 * calls overwrite them, and a failure inside a try block is logged and rethrown as a plain
 * Exception carrying the formatted message.
 */
using System;
using System.Linq;


namespace CatalogBase
{
    internal partial class CBCatalogCompare
    {
        #region methods

        #region highmain
        /// <summary>
        /// Flags the ancestors of the mapping's CatalogBaseObject when the environment variable
        /// bound to the mapping did not match; the mapping's own Matched flag is not consulted
        /// here. EnvironmentVariable is dereferenced directly, so a mapping without one makes the
        /// check throw, and the catch reports and rethrows it.
        /// </summary>
        private void markConnectionReferenceMappingValuesEverywhereContainsMismatch(CBReferenceMapping connectionReferenceMapping, CBServer server)
        {
            // Start and Completed entries are written only when opt.LogDepth is semi or above; the
            // label embeds the mapping name so separate calls can be told apart in the telemetry
            // table.
            method = $"markConnectionReferenceMappingValuesEverywhereContainsMismatch for connection reference mapping {connectionReferenceMapping.Name}";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
            try
            {

                // Any value other than true counts as a mismatch here.
                if (connectionReferenceMapping.EnvironmentVariable.Comparison.Matched != true)
                {
                    // The walk starts from the mapping's CatalogBaseObject rather than from the
                    // variable, so the flags land on the mapping's own ancestor chain.
                    SetAllParentObjectComparisonContainsMismatch(connectionReferenceMapping.CatalogBaseObject, server);
                }

            }
            catch (Exception ex)
            {
                // The catch overwrites the shared sourceClass and method fields and logs at Error
                // level regardless of LogDepth. It then rethrows a plain Exception whose message
                // is class, method and the original message; when a caller in this file catches
                // it, that caller's catch adds its own prefix again.
                method = "markConnectionReferenceMappingValuesEverywhereContainsMismatch";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            msg = "Completed";
            // method is set again because SetAllParentObjectComparisonContainsMismatch writes the
            // shared method field; without this the Completed entry would carry the label of the
            // last recursive call.
            method = $"markConnectionReferenceMappingValuesEverywhereContainsMismatch for connection reference mapping {connectionReferenceMapping.Name}";
            level = ALog.KLogMessage.LevelType.Information;
            eventtype = ALog.KLogMessage.EventType.Debug;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
        }
        /// <summary>
        /// For each project parameter that did not match, marks that parameter's ancestors as
        /// containing a mismatch. A null Parameters list is skipped and an empty one does nothing.
        /// Start and Completed are logged at LogDepth low or above, unlike the semi threshold used
        /// by the connection methods.
        /// </summary>
        private void markProjectParametersContainsMismatch(CBProject project, CBServer server)
        {
            method = "markProjectParametersContainsMismatch";
            msg = $"Starting for project {project.Name}";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.low) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
            try
            {
                if (project.Parameters != null)
                {
                    foreach (CBParameter item in project.Parameters)
                    {
                        if (item.Comparison.Matched != true)
                        {
                            // Each unmatched parameter starts its own upward walk, so with two
                            // unmatched parameters the same ancestors are flagged twice, which
                            // leaves the same result as once.
                            SetAllParentObjectComparisonContainsMismatch(item.CatalogBaseObject, server);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "markProjectParametersContainsMismatch";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            msg = "Completed";
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.low) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
        }
        /// <summary>
        /// Walks only references whose ReferenceScope is Project; references of other scopes in the
        /// same list are ignored here. An unmatched reference flags its ancestors, and its mappings
        /// are then checked whether or not the reference itself matched, since a matching reference
        /// can still hold a mismatching mapping.
        /// </summary>
        private void markProjectReferencesContainsMismatch(CBProject project, CBServer server)
        {
            method = "markProjectReferencesContainsMismatch";
            msg = $"Starting for project {project.Name}";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.low) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
            try
            {
                // A null References list is skipped; the same list is searched by path later in
                // SetAllParentObjectComparisonContainsMismatch when a parent is labelled as a
                // project reference.
                if (project.References != null)
                {
                    // The Where filter runs lazily over the underlying list during the foreach, so
                    // the nested calls must not add or remove references while it is being
                    // enumerated.
                    foreach (CBReference prjref in project.References.Where(prjrf => prjrf.ReferenceScope == CBReference.EnumReferenceScope.Project))
                    {
                        if (prjref.Comparison.Matched != true)
                        {
                            SetAllParentObjectComparisonContainsMismatch(prjref.CatalogBaseObject, server);
                        }
                        // Runs for every project-scoped reference, matched or not, because the
                        // mapping check is independent of the reference's own result.
                        markProjectReferenceMappingsContainsMismatch(prjref, server);
                    }
                }
            }
            catch (Exception ex)
            {
                method = "markProjectReferencesContainsMismatch";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            msg = "Completed";
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.low) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
        }
        /// <summary>
        /// Flags the ancestors of each mapping under the given reference whose Matched is false. A
        /// reference with a null ReferenceMappings list is passed over without error. Its caller in
        /// this file is markProjectReferencesContainsMismatch, once per project-scoped reference.
        /// </summary>
        private void markProjectReferenceMappingsContainsMismatch(CBReference projectreference, CBServer server)
        {
            method = "markProjectReferenceMappingsContainsMismatch";
            msg = $"Starting for project reference {projectreference.Name}";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.low) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
            try
            {
                if (projectreference.ReferenceMappings != null)
                {
                    foreach (CBReferenceMapping refmapping in projectreference.ReferenceMappings)
                    {
                        if (refmapping.Comparison.Matched != true)
                        {
                            SetAllParentObjectComparisonContainsMismatch(refmapping.CatalogBaseObject, server);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "markProjectReferenceMappingsContainsMismatch";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            msg = "Completed";
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.low) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
        }
        /// <summary>
        /// Handles project-scoped connections in two passes over the same filtered list. The first
        /// pass flags the ancestors of each unmatched connection and hands every connection to
        /// markConnectionParametersContainsMismatch. The second pass looks at each connection's
        /// references and calls markConnectionReferencesContainsMismatch with the connection once
        /// for each reference that did not match.
        /// </summary>
        private void markProjectConnectionsContainsMismatch(CBProject project, CBServer server)
        {
            method = $"markProjectConnectionsContainsMismatch for project {project.Name}";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
            try
            {
                if (project.Connections != null)
                {
                    // Connections whose Scope is anything other than Project are skipped in both
                    // passes.
                    foreach (CBConnection connection in project.Connections.Where(pc => pc.Scope == CBConnection.ConnectionManagerScope.Project))
                    {
                        if (connection.Comparison.Matched != true)
                        {
                            SetAllParentObjectComparisonContainsMismatch(connection.CatalogBaseObject, server);
                        }
                        // Runs for every project-scoped connection, not just unmatched ones, so
                        // parameter mismatches are found under connections that themselves
                        // matched.
                        markConnectionParametersContainsMismatch(connection, server);
                    }
                    // The second pass begins only after every connection's own result and
                    // parameter results have been propagated by the first.
                    foreach (CBConnection connection in project.Connections.Where(pc => pc.Scope == CBConnection.ConnectionManagerScope.Project))
                    {//foreach connection in project
                        // The Count check lets empty reference lists skip the inner loop. A
                        // connection with, for example, two unmatched references is passed to
                        // markConnectionReferencesContainsMismatch twice, once per reference.
                        if (connection.References != null && connection.References.Count > 0)
                        {
                            foreach (CBReference cr in connection.References)
                            {
                                if (cr.Comparison.Matched != true)
                                {
                                    markConnectionReferencesContainsMismatch(connection, server);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "markProjectConnectionsContainsMismatch";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            msg = "Completed";
            // method, eventtype and level are reset because the nested mark calls overwrite these
            // shared fields before Completed is logged.
            method = $"markProjectConnectionsContainsMismatch for project {project.Name}";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
        }
        /// <summary>
        /// Walks from o up its Parent chain, at each step setting Comparison.ContainsMismatch on
        /// the object named by the parent's Type, then recursing with o.Parent until an object with
        /// no Parent is reached. For a chain parameter, project, folder, catalog, the first call
        /// flags the project, the call with the project flags the folder, and the next flags the
        /// catalog. Types not listed in the switch set no flag, but the walk still continues
        /// upward.
        /// </summary>
        internal void SetAllParentObjectComparisonContainsMismatch(CBObject o, CBServer server)
        {
            //CBObject is passed-in where the comparison is a mismatch. We need to set all parents as having a mismatch.
            string _method = $"SetAllParentObjectComparisonContainsMismatch for {o.TypeName} {o.Name}";
            // The local _method keeps this call's label because the recursive call overwrites the
            // shared method field; it is copied back before the Completed entry.
            method = _method;
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
            // lptype records the parent's Type outside the try so the catch can report which
            // branch was being handled; it stays empty when o has no parent.
            string lptype = string.Empty;
            if (o.Parent != null)
            {
                lptype = o.Parent.Type;
            }
            else
            {
                lptype = string.Empty;
            }
            try
            {
                if (o.Parent != null)
                {
                    // Dispatch compares the Type string with nameof of each class, so Type must
                    // hold the bare class name exactly, without a namespace.
                    switch (o.Parent.Type)
                    {
                        case nameof(CBServer):
                            {
                                // Server and CBIS parents are not taken from o.Parent: the flag
                                // goes on the server argument and its CBIS, so the caller must
                                // pass the server that owns o.
                                server.Comparison.ContainsMismatch = true;
                                break;
                            }
                        case nameof(CBIS):
                            {
                                server.CBIS.Comparison.ContainsMismatch = true;
                                break;
                            }
                        case nameof(CBCatalog):
                            {
                                // Catalog, folder and environment parents are reached through the
                                // matching property on o.Parent rather than by a path lookup.
                                o.Parent.Catalog.Comparison.ContainsMismatch = true;
                                break;
                            }
                        case nameof(CBFolder):
                            {
                                o.Parent.Folder.Comparison.ContainsMismatch = true;
                                break;
                            }
                        case nameof(CBEnvironment):
                            {
                                CBFolder folder = o.Parent.Parent.Folder;
                                o.Parent.Environment.Comparison.ContainsMismatch = true;
                                break;
                            }
                        case nameof(CBEnvironmentVariable):
                            {
                                // A variable parent gets no flag of its own, but the recursion
                                // below still moves on to the variable's parent and flags that.
                                break;
                            }
                        case nameof(CBProject):
                            {
                                // The project is located again in the server's catalog by path.
                                // The folder part of the parent's path plus a trailing backslash
                                // selects the folder, and the project part selects the project, so
                                // a stored Path matches only if it also ends in a backslash. The
                                // flag goes on the object found this way; if no folder or project
                                // has that path, Find returns null and the next dereference throws
                                // into the catch below.
                                string prjpath = CBUtil.parsePath(o.Parent.Path, "folder") + "\\";
                                CBFolder folder = server.CBIS.Catalog.Folders.Find(f => f.Path == prjpath);
                                prjpath = CBUtil.parsePath(o.Parent.Path, "project") + "\\";
                                CBProject prj = folder.Projects.Find(e => e.Path == prjpath);
                                prj.Comparison.ContainsMismatch = true;
                                break;
                            }
                        case nameof(CBPackage):
                            {
                                // Same path lookup carried one level deeper: folder, then project,
                                // then the package within that project's Packages, each compared
                                // with a trailing backslash added.
                                string pkgpath = CBUtil.parsePath(o.Parent.Path, "folder") + "\\";
                                CBFolder folder = server.CBIS.Catalog.Folders.Find(f => f.Path == pkgpath);
                                pkgpath = CBUtil.parsePath(o.Parent.Path, "project") + "\\";
                                CBProject project = folder.Projects.Find(pr => pr.Path == pkgpath);
                                pkgpath = CBUtil.parsePath(o.Parent.Path, "package") + "\\";
                                CBPackage package = project.Packages.Find(pk => pk.Path == pkgpath);
                                package.Comparison.ContainsMismatch = true;
                                break;
                            }
                        case nameof(CBReference):
                            {
                                // A reference parent is resolved in the same folder, project and
                                // package order, and the reference itself is then sought by
                                // comparing full paths with o.Parent.Path. The first candidate
                                // comes from CBCatalog.References, and the label checks below may
                                // replace it.
                                string refpath = CBUtil.parsePath(o.Parent.Path, "folder") + "\\";
                                CBFolder folder = server.CBIS.Catalog.Folders.Find(f => f.Path == refpath);
                                refpath = CBUtil.parsePath(o.Parent.Path, "project") + "\\";
                                CBProject project = folder.Projects.Find(pr => pr.Path == refpath);
                                refpath = CBUtil.parsePath(o.Parent.Path, "package") + "\\";
                                CBPackage package = project.Packages.Find(pk => pk.Path == refpath);
                                CBReference parentreference = CBCatalog.References.Find(r => r.Path == o.Parent.Path);
                                bool parentfound = false;
                                // The path label decides which collection holds the parent:
                                // project connection references, then package connection
                                // references, project references and package references.
                                // parentfound makes the first label present in the path win, so
                                // later checks are skipped even when that branch finds nothing.
                                if (o.Parent.Path.Contains(@"Project Connection References"))
                                {
                                    parentfound = true;
                                    if (project.Connections != null)
                                    {
                                        foreach (CBConnection pc in project.Connections)
                                        {
                                            if (pc.References != null)
                                            {
                                                // Stops at the first connection whose References
                                                // contain the path. If connections with reference
                                                // lists were searched and none held it,
                                                // parentreference ends up null rather than keeping
                                                // the earlier CBCatalog.References candidate.
                                                parentreference = pc.References.Find(r => r.Path == o.Parent.Path);
                                                if (parentreference != null)
                                                    break;
                                            }
                                        }
                                    }
                                }
                                if (!parentfound && o.Parent.Path.Contains(@"Package Connection References"))
                                {
                                    parentfound = true;
                                    if (package.Connections != null)
                                    {
                                        foreach (CBConnection pc in package.Connections)
                                        {
                                            if (pc.References != null)
                                            {
                                                // Same search as for project connections, over the
                                                // package's connections; package must have been
                                                // found by the lookups above for this branch to run
                                                // without throwing.
                                                parentreference = pc.References.Find(r => r.Path == o.Parent.Path);
                                                if (parentreference != null)
                                                    break;
                                            }
                                        }
                                    }
                                }
                                if (!parentfound && o.Parent.Path.Contains(@"Project References"))
                                {
                                    parentfound = true;
                                    // Project and package references are compared on the full
                                    // parent path without adding a trailing backslash, unlike the
                                    // folder, project and package lookups above.
                                    parentreference = project.References.Find(r => r.Path == o.Parent.Path);
                                }
                                if (!parentfound && o.Parent.Path.Contains(@"Package References"))
                                {
                                    parentfound = true;
                                    parentreference = package.References.Find(r => r.Path == o.Parent.Path);
                                }
                                // If the chosen branch found no reference, parentreference is null
                                // and this throws into the catch; if the path carried none of the
                                // four labels, the CBCatalog.References candidate is the one
                                // flagged.
                                parentreference.Comparison.ContainsMismatch = true;
                                break;
                            }
                    }
                    // Recursion continues with the parent itself, whatever its type, so each level
                    // of the tree adds one nested call until an object without a Parent is
                    // reached.
                    SetAllParentObjectComparisonContainsMismatch(o.Parent, server);
                }
            }
            catch (Exception ex)
            {
                // The error text records the object's type, name, ToString result and the last
                // parent type. When the failure happens in a deeper recursive call, each enclosing
                // call catches it and adds its own object details, so the message carries the
                // chain from the failing level upward.
                _method = $"SetAllParentObjectComparisonContainsMismatch for {o.TypeName}\n Object.Name: {o.Name}\n Object.ToString(): {o.ToString()}\n Error Message: {ex.Message}\n Last Parent Type: {lptype}";
                method = "SetAllParentObjectComparisonContainsMismatch";
                msg = _method;
                // Unlike the other catches in this file, the entry pairs EventType Debug with
                // LevelType Error.
                eventtype = ALog.KLogMessage.EventType.Debug;
                level = ALog.KLogMessage.LevelType.Error;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // _method restores this call's label, which the recursive call above has overwritten
            // in the shared field.
            method = _method;
            msg = "Completed";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
        }
        /// <summary>
        /// Derives Comparison.ContainerMatched top-down from the Matched flags already set: each
        /// object starts with its own Matched value, and any unmatched descendant forces false on
        /// every ancestor it passes through. For example, a matched folder whose project holds one
        /// package parameter with Matched false ends with that parameter, its package, the project
        /// and the folder all at false, while sibling packages keep their own values. This method
        /// writes no ContainsMismatch values.
        /// </summary>
        public void setContainerComparison(CBServer server)
        {
            method = $"setContainerComparison for server {server.Name}";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
            try
            {
                // Each flag is reset to true and then ANDed with a single Matched value per item,
                // so it equals that item's Matched and never accumulates across siblings.
                Boolean catalogmatched = true;
                Boolean foldermatched = true;
                Boolean projectmatched = true;
                Boolean parametermatched = true;
                Boolean referencematched = true;
                Boolean packagematched = true;
                Boolean packageparametermatched = true;
                Boolean environmentmatched = true;
                Boolean environmentvariablematched = true;
                // server.CBIS.Catalog is dereferenced without a null check, so it must be set
                // before this is called.
                if (server.CBIS.Catalog.CatalogProperties != null && server.CBIS.Catalog.CatalogProperties.Count > 0)
                {
                    foreach (CBCatalogProperty catalogproperty in server.CBIS.Catalog.CatalogProperties)
                    {
                        catalogmatched = true;
                        catalogmatched &= catalogproperty.Comparison.Matched;
                    }
                }
                if (server.CBIS.Catalog.Folders != null && server.CBIS.Catalog.Folders.Count > 0)
                {
                    foreach (CBFolder folder in server.CBIS.Catalog.Folders)
                    {
                        foldermatched = true;
                        foldermatched &= folder.Comparison.Matched;
                        // The folder's value is written before its children are visited, so the
                        // child loops below can only lower it to false, never raise it back to
                        // true.
                        folder.Comparison.ContainerMatched = foldermatched;
                        if (folder.Environments != null && folder.Environments.Count > 0)
                        {
                            foreach (CBEnvironment environment in folder.Environments)
                            {
                                environmentmatched = true;
                                environmentmatched &= environment.Comparison.Matched;
                                environment.Comparison.ContainerMatched = environmentmatched;
                                if (!environmentmatched)
                                {
                                    folder.Comparison.ContainerMatched = false;
                                }
                                if (environment.EnvironmentVariables != null)
                                {
                                    foreach (CBEnvironmentVariable ev in environment.EnvironmentVariables)
                                    {
                                        environmentvariablematched = true;
                                        environmentvariablematched &= ev.Comparison.Matched;
                                        ev.Comparison.ContainerMatched = environmentvariablematched;
                                        // An unmatched variable clears both its environment and
                                        // the folder directly, rather than relying on the
                                        // environment to pass the result on.
                                        if (!environmentvariablematched)
                                        {
                                            environment.Comparison.ContainerMatched = false;
                                            folder.Comparison.ContainerMatched = false;
                                        }
                                    }
                                }
                            }
                        }
                        if (folder.Projects != null && folder.Projects.Count > 0)
                        {
                            foreach (CBProject project in folder.Projects)
                            {
                                projectmatched = true;
                                projectmatched &= project.Comparison.Matched;
                                project.Comparison.ContainerMatched = projectmatched;
                                // Project parameters are handled before the project's own result
                                // is pushed to the folder; the order does not change the outcome,
                                // because every branch only ever writes false to an ancestor.
                                if (project.Parameters != null && project.Parameters.Count > 0)
                                {
                                    foreach (CBParameter parameter in project.Parameters)
                                    {
                                        parametermatched = true;
                                        parametermatched &= parameter.Comparison.Matched;
                                        parameter.Comparison.ContainerMatched = parametermatched;
                                        if (!parametermatched)
                                        {
                                            project.Comparison.ContainerMatched = false;
                                            folder.Comparison.ContainerMatched = false;
                                        }
                                    }
                                }
                                if (!projectmatched)
                                {
                                    folder.Comparison.ContainerMatched = false;
                                }
                                // Only the references themselves are visited here; their
                                // ReferenceMappings play no part in ContainerMatched.
                                if (project.References != null && project.References.Count > 0)
                                {
                                    foreach (CBReference reference in project.References)
                                    {
                                        referencematched = true;
                                        referencematched &= reference.Comparison.Matched;
                                        reference.Comparison.ContainerMatched = referencematched;
                                        if (!referencematched)
                                        {
                                            project.Comparison.ContainerMatched = false;
                                            folder.Comparison.ContainerMatched = false;
                                        }
                                    }
                                }
                                // Package references are not visited; a package's result comes
                                // from its own Matched and its parameters.
                                if (project.Packages != null && project.Packages.Count > 0)
                                {
                                    foreach (CBPackage package in project.Packages)
                                    {
                                        packagematched = true;
                                        packagematched &= package.Comparison.Matched;
                                        package.Comparison.ContainerMatched = packagematched;
                                        if (!packagematched)
                                        {
                                            project.Comparison.ContainerMatched = false;
                                            folder.Comparison.ContainerMatched = false;
                                        }
                                        // Package parameters are the deepest level visited; an
                                        // unmatched one clears the package, project and folder
                                        // together.
                                        if (package.Parameters != null && package.Parameters.Count > 0)
                                        {
                                            foreach (CBParameter parameter in package.Parameters)
                                            {
                                                packageparametermatched = true;
                                                packageparametermatched &= parameter.Comparison.Matched;
                                                parameter.Comparison.ContainerMatched = packageparametermatched;
                                                CBParameter.ParameterValueState paramstate = parameter.ValueState;
                                                if (!packageparametermatched)
                                                {
                                                    package.Comparison.ContainerMatched = false;
                                                    project.Comparison.ContainerMatched = false;
                                                    folder.Comparison.ContainerMatched = false;
                                                }
                                            }
                                        }

                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch rebuilds the label with the server name, logs at Error level
                // regardless of LogDepth and rethrows a plain Exception with the formatted text.
                method = $"setContainerComparison for server {server.Name}";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = $"setContainerComparison for server {server.Name}";
            msg = "Completed";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
        }
        /// <summary>
        /// Sets Comparison.Matched back to false across the server's folder tree and clears
        /// Compared, ready for a new comparison pass. Folders, environments and their variables,
        /// projects, packages with their parameters, references and mappings, and project
        /// parameters, references and mappings are reset. This method writes no ContainerMatched or
        /// ContainsMismatch values, and a null server returns at once without logging.
        /// </summary>
        public void clearComparisonMatches(CBServer server)
        {
            if(server == null)
            {
                return;
            }
            method = $"clearComparisonMatches for server {server.Name}";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
            try
            {
                // Compared is cleared before the loops, so it is already false even if a later
                // step throws.
                Compared = false;
                // Only Folders and the lists below it are checked for null; server.CBIS and its
                // Catalog must exist.
                if(server != null && server.CBIS.Catalog.Folders != null)
                {
                    foreach (CBFolder folder in server.CBIS.Catalog.Folders)
                    {
                        string dbgmsg = $"Folder: {folder.Name}";
                        folder.Comparison.Matched = false;
                        if(folder.Environments != null)
                        {
                            foreach (CBEnvironment environment in folder.Environments)
                            {
                                dbgmsg = $"Folder.Environment: {folder.Name}.{environment.Name}"; 
                                environment.Comparison.Matched = false;
                                if(environment.EnvironmentVariables != null)
                                {
                                    foreach(CBEnvironmentVariable variable in environment.EnvironmentVariables)
                                    {
                                        variable.Comparison.Matched = false;
                                    }
                                }
                            }
                        }
                        if (folder.Projects != null)
                        {
                            foreach (CBProject project in folder.Projects)
                            {
                                dbgmsg = $"Folder.Project: {folder.Name}.{project.Name}";
                                project.Comparison.Matched = false;
                                // Packages are reset before the project's parameters and
                                // references; each list is independent, so the order has no effect
                                // on the result.
                                if (project.Packages != null)
                                {
                                    foreach (CBPackage package in project.Packages)
                                    {
                                        dbgmsg = $"Folder.Project.Package: {folder.Name}.{project.Name}.{package.Name}";
                                        package.Comparison.Matched = false;
                                        if(package.Parameters != null)
                                        {
                                            foreach (CBParameter pkgparam in package.Parameters)
                                            {
                                                dbgmsg = $"Folder.Project.Package.Parameter: {folder.Name}.{project.Name}.{package.Name}.{pkgparam.Name}";
                                                pkgparam.Comparison.Matched = false;
                                            }
                                        }
                                        if(package.References != null)
                                        {
                                            foreach (CBReference pkgreference in package.References)
                                            {
                                                dbgmsg = $"Folder.Project.Package.Reference: {folder.Name}.{project.Name}.{package.Name}.{pkgreference.Name}";
                                                pkgreference.Comparison.Matched = false;
                                                // Package reference mappings are reset here as well
                                                // as project reference mappings below, so both kinds
                                                // start the next comparison unmatched.
                                                if(pkgreference.ReferenceMappings != null)
                                                {
                                                    foreach (CBReferenceMapping rfm in pkgreference.ReferenceMappings)
                                                    {
                                                        rfm.Comparison.Matched = false;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                if (project.Parameters != null)
                                {
                                    foreach (CBParameter prjparam in project.Parameters)
                                    {
                                        dbgmsg = $"Folder.Project.Parameter: {folder.Name}.{project.Name}.{prjparam.Name}";
                                        prjparam.Comparison.Matched = false;
                                    }
                                }
                                if (project.References != null)
                                {
                                    foreach (CBReference prjref in project.References)
                                    {
                                        dbgmsg = $"Folder.Project.Reference: {folder.Name}.{project.Name}.{prjref.Name}";
                                        prjref.Comparison.Matched = false;
                                        if (prjref.ReferenceMappings != null)
                                        {
                                            foreach (CBReferenceMapping refmap in prjref.ReferenceMappings)
                                            {
                                                dbgmsg = $"Folder.Project.ReferenceMapping: {folder.Name}.{project.Name}.{refmap.Name}";
                                                refmap.Comparison.Matched = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the shared sourceClass and method fields are overwritten, the error
                // is logged regardless of LogDepth, and a plain Exception with the formatted
                // message is thrown; objects already visited stay reset.
                method = $"clearComparisonMatches for server {server.Name}";
                sourceClass = "CBCatalogCompare";
                msg = $"{sourceClass}.{method}\nError Message: {ex.Message}";
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = $"clearComparisonMatches for server {server.Name}";
            msg = "Completed";
            eventtype = ALog.KLogMessage.EventType.Debug;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.semi) { klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype); klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry"); }
        }
        #endregion

        #endregion

    }


}
