/*
 * Walks one server's compared catalog tree and hands every node whose Comparison.Matched is false,
 * together with the server, to SetAllParentObjectComparisonContainsMismatch. The walk runs from
 * markFoldersContainsMismatch down one method per level: folders lead to environments and
 * projects, and projects lead to packages, which lead to their properties, parameters, references
 * and connections. Connections lead to their parameters and their values-everywhere references.
 * Each method skips a null child collection, flags its own unmatched children and then descends
 * into every child whether or not that child matched. All methods log through the shared instance
 * fields method, msg, level, eventtype, klm and sourceClass, so a nested call overwrites what its
 * caller set. An exception inside a method's try block is logged at ERROR and rethrown as a new
 * Exception whose message nests through every level above.
 */
using System;
using System.Data;
using System.Linq;

namespace CatalogBase
{
    internal partial class CBCatalogCompare
    {
        /// <summary>
        /// Top of the walk in this file: reads server.CBIS.Catalog.Folders and, for each folder,
        /// flags it when unmatched, then walks its environments and then its projects. The same
        /// server object is passed to every level below, so each flag is raised against this one
        /// server.
        /// </summary>
        private void markFoldersContainsMismatch(CBServer server)
        {
            // These fields are set before the LogDepth check because the Completed entry at the
            // end of the method reuses level and eventtype even when no start entry is written.
            this.method = "markFoldersContainsMismatch";
            this.msg = "Starting for server " + server.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            // The start entry is written only when opt.LogDepth compares at or above Basic; the
            // Verbose-only methods further down use a deeper threshold.
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                // Each log entry is a fresh KLogMessage built from the shared fields at this
                // moment, so its content depends on the fields being set just before it.
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null Folders collection skips the walk and goes straight to the Completed
                // entry. An empty one does the same through a loop that runs zero times.
                if (server.CBIS.Catalog.Folders != null)
                {
                    foreach (CBFolder folder in server.CBIS.Catalog.Folders)
                    {
                        // An unmatched folder is flagged, but the two walks below run for matched
                        // and unmatched folders alike. A mismatch deep inside a matched folder,
                        // such as one package parameter, is therefore still reached and flagged.
                        if (!folder.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(folder.CatalogBaseObject, server);
                        }
                        // Environments are walked before projects for each folder. Any exception
                        // from either call lands in the catch below and stops the remaining
                        // folders.
                        markEnvironmentsContainsMismatch(folder, server);
                        markProjectsContainsMismatch(folder, server);
                    }
                }
            }
            catch (Exception ex)
            {
                // The method name is set again here because a nested call may have overwritten the
                // shared field. msg becomes "CBCatalogCompare.markFoldersContainsMismatch\nError
                // Message: " followed by the caught message. This error entry is written whatever
                // LogDepth is.
                this.method = "markFoldersContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                // The new Exception carries only the formatted text. When a callee failed, its
                // message already has this shape, so the texts nest. For example, a failure in
                // markPackagesContainsMismatch reaches this method's caller wrapped first under
                // markProjectsContainsMismatch and then under this method.
                throw new System.Exception(msg);

            }

            // Only msg is reset here, so the Completed entry carries whatever method, level and
            // event type the last nested call left in the shared fields. With no folders, it still
            // carries this method's own values.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// For each environment of one folder that passes the Broken filter below, this method
        /// flags the environment when it is unmatched. It then flags each unmatched variable and
        /// hands the environment on to markEnvironmentVariablesContainsMismatch.
        /// </summary>
        private void markEnvironmentsContainsMismatch(CBFolder folder, CBServer server)
        {
            this.method = "markEnvironmentsContainsMismatch";
            this.msg = "Starting for folder " + folder.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null Environments collection leaves this folder with no environment flags and
                // goes straight to the Completed entry.
                if (folder.Environments != null)
                {
                    foreach (CBEnvironment environment in folder.Environments)
                    {
                        // An environment is skipped only when it is broken and
                        // IgnoreCatalogBrokenEnvironments is true. Every other environment in this
                        // folder is flagged and walked.
                        bool compareEnvironment = false;
                        if (!environment.Broken || !this.opt.IgnoreCatalogBrokenEnvironments)
                        {
                            compareEnvironment = true;
                        }
                        if (compareEnvironment)
                        {
                            // Once the filter lets an environment through, a broken environment is
                            // flagged exactly like a healthy one.
                            if (!environment.Comparison.Matched)
                            {
                                SetAllParentObjectComparisonContainsMismatch(environment.CatalogBaseObject, server);
                            }
                            // Without a variables collection, the environment contributes only its
                            // own flag, and markEnvironmentVariablesContainsMismatch is not called
                            // for it.
                            if (environment.EnvironmentVariables != null)
                            {
                                foreach (CBEnvironmentVariable environmentvariable in environment.EnvironmentVariables)
                                {
                                    // An unmatched variable is flagged directly here, inside the
                                    // environment's own loop.
                                    if (!environmentvariable.Comparison.Matched)
                                    {
                                        SetAllParentObjectComparisonContainsMismatch(environmentvariable.CatalogBaseObject, server);
                                    }
                                    // This call receives the whole environment rather than the
                                    // current variable and runs its own loop over all of the
                                    // environment's variables.
                                    markEnvironmentVariablesContainsMismatch(environment, server);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Same error path as in markFoldersContainsMismatch. The message names this
                // method, and the wrapped text propagates up through markFoldersContainsMismatch.
                this.method = "markEnvironmentsContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // Only msg is reset, so after any nested call the Completed entry reflects the fields
            // left by markEnvironmentVariablesContainsMismatch.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Flags each unmatched variable of one environment. It applies no Broken check of its own,
        /// so skipping broken environments depends entirely on the caller's filter.
        /// </summary>
        private void markEnvironmentVariablesContainsMismatch(CBEnvironment environment, CBServer server)
        {
            this.method = "markEnvironmentVariablesContainsMismatch";
            this.msg = "Starting for environment " + environment.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null collection means nothing to flag; the method still writes its Completed
                // entry.
                if (environment.EnvironmentVariables != null)
                {
                    foreach (CBEnvironmentVariable environmentvariable in environment.EnvironmentVariables)
                    {
                        // Variables have no children in this walk, so an unmatched variable is the
                        // only case that leads to a call.
                        if (!environmentvariable.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(environmentvariable.CatalogBaseObject, server);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The formatted message names this method. A caller's catch then wraps it again
                // under its own name.
                this.method = "markEnvironmentVariablesContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // No nested calls run in this method, so the Completed entry still carries this
            // method's name, INFO and Input.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// For each project in a folder, flags the project when unmatched. It then walks the
        /// project's packages, parameters and references in that order, and its connections unless
        /// opt.IgnoreConnections is true. That sequence runs for every project, matched or not.
        /// </summary>
        private void markProjectsContainsMismatch(CBFolder folder, CBServer server)
        {
            this.method = "markProjectsContainsMismatch";
            this.msg = "Starting for folder " + folder.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null Projects collection skips all project, package and connection flags for
                // this folder.
                if (folder.Projects != null)
                {
                    foreach (CBProject project in folder.Projects)
                    {
                        if (!project.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(project.CatalogBaseObject, server);
                        }
                        // Packages are walked first. A failure there throws before the project's
                        // parameters, references and connections are reached.
                        markPackagesContainsMismatch(project, server);
                        markProjectParametersContainsMismatch(project, server);
                        markProjectReferencesContainsMismatch(project, server);
                        // With IgnoreConnections set, project connections are skipped here and
                        // package connections are skipped in markPackagesContainsMismatch.
                        // Unmatched connections and their parameters on either level are then
                        // never flagged.
                        if (!this.opt.IgnoreConnections)
                        {
                            markProjectConnectionsContainsMismatch(project, server);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error message names this method and wraps any message already formatted by
                // the package, parameter, reference or connection methods below it.
                this.method = "markProjectsContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // Only msg is reset, so the Completed entry reuses the method, level and event type
            // left by the last nested call.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// For each package of one project, flags the package when unmatched. It then walks the
        /// package's properties, parameters and package-scoped references, and its package-scoped
        /// connections unless IgnoreConnections is set.
        /// </summary>
        private void markPackagesContainsMismatch(CBProject project, CBServer server)
        {
            this.method = "markPackagesContainsMismatch";
            this.msg = "Starting for project " + project.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null Packages collection skips every package-level flag for this project.
                if (project.Packages != null)
                {
                    foreach (CBPackage package in project.Packages)
                    {
                        if (!package.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(package.CatalogBaseObject, server);
                        }
                        // Properties, parameters, references and connections are walked in that
                        // order for each package, whether or not the package itself matched.
                        markPackagePropertiesContainsMismatch(package, server);
                        markPackageParametersContainsMismatch(package, server);
                        markPackageReferencesContainsMismatch(package, server);
                        // This is the same IgnoreConnections switch that guards project
                        // connections in markProjectsContainsMismatch.
                        if (!this.opt.IgnoreConnections)
                        {
                            markPackageConnectionsContainsMismatch(package, server);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error message names this method and wraps any formatted message thrown by
                // the package-level methods below.
                this.method = "markPackagesContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // The Completed entry reuses the method, level and event type left by the last nested
            // call, because only msg is reset.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Flags each unmatched parameter of one package. Parameters here have no deeper walk,
        /// unlike connection parameters, which go on to their values-everywhere references.
        /// </summary>
        private void markPackageParametersContainsMismatch(CBPackage package, CBServer server)
        {
            this.method = "markPackageParametersContainsMismatch";
            this.msg = "Starting for package " + package.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null Parameters collection means no parameter flags for this package.
                if (package.Parameters != null)
                {
                    foreach (CBParameter parameter in package.Parameters)
                    {
                        if (!parameter.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(parameter.CatalogBaseObject, server);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error message names this method and is wrapped again by
                // markPackagesContainsMismatch.
                this.method = "markPackageParametersContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // No nested calls run here, so the Completed entry still carries this method's own
            // name, INFO and Input.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Flags each unmatched property of one package. Properties have no children in this walk.
        /// </summary>
        private void markPackagePropertiesContainsMismatch(CBPackage package, CBServer server)
        {
            this.method = "markPackagePropertiesContainsMismatch";
            this.msg = "Starting for package " + package.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null PackageProperties collection means no property flags for this package.
                if (package.PackageProperties != null)
                {
                    foreach (CBPackageProperty property in package.PackageProperties)
                    {
                        if (!property.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(property.CatalogBaseObject, server);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error message names this method; markPackagesContainsMismatch catches and
                // wraps it.
                this.method = "markPackagePropertiesContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // With no nested calls, the fields still hold this method's start values when the
            // Completed entry is built.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// For each package-scoped reference of one package, flags the reference when unmatched and
        /// then walks its reference mappings.
        /// </summary>
        private void markPackageReferencesContainsMismatch(CBPackage package, CBServer server)
        {
            this.method = "markPackageReferencesContainsMismatch";
            this.msg = "Starting for package " + package.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                if (package.References != null)
                {
                    // Only references whose ReferenceScope is Package are walked; references with
                    // any other scope in package.References get no flag from this method. The
                    // Where filter is evaluated lazily as the foreach enumerates.
                    foreach (CBReference packagereference in package.References.Where(pkgrf => pkgrf.ReferenceScope == CBReference.EnumReferenceScope.Package))
                    {
                        if (!packagereference.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(packagereference.CatalogBaseObject, server);
                        }
                        // Mappings are walked for each package-scoped reference, matched or not,
                        // so an unmatched mapping under a matched reference is still flagged.
                        markPackageReferenceMappingsContainsMismatch(packagereference, server);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error message names this method and may wrap a message already formatted by
                // markPackageReferenceMappingsContainsMismatch.
                this.method = "markPackageReferencesContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // After any nested call, the Completed entry carries the fields left by
            // markPackageReferenceMappingsContainsMismatch.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Flags each unmatched mapping of one package reference. Mappings have no deeper walk
        /// here, unlike connection reference mappings.
        /// </summary>
        private void markPackageReferenceMappingsContainsMismatch(CBReference packagereference, CBServer server)
        {
            this.method = "markPackageReferenceMappingsContainsMismatch";
            this.msg = "Starting for package reference " + packagereference.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null ReferenceMappings collection means no mapping flags for this reference.
                if (packagereference.ReferenceMappings != null)
                {
                    foreach (CBReferenceMapping packagereferencemapping in packagereference.ReferenceMappings)
                    {
                        if (!packagereferencemapping.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(packagereferencemapping.CatalogBaseObject, server);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error message names this method and is wrapped again by
                // markPackageReferencesContainsMismatch.
                this.method = "markPackageReferenceMappingsContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // No nested calls run, so the Completed entry carries this method's own name and INFO
            // level.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Walks only package-scoped connections. A connection's parameters are walked whether
        /// or not the connection itself matched, as for project connections.
        /// </summary>
        private void markPackageConnectionsContainsMismatch(CBPackage package, CBServer server)
        {
            this.method = "markPackageConnectionsContainsMismatch";
            this.msg = "Starting for package " + package.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null Connections collection skips both connection flags and
                // connection-parameter walks for this package.
                if (package.Connections != null)
                {
                    foreach (CBConnection connection in package.Connections.Where(pc => pc.Scope == CBConnection.ConnectionManagerScope.Package))
                    {
                        if (!connection.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(connection.CatalogBaseObject, server);
                        }
                        markConnectionParametersContainsMismatch(connection, server);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error message names this method and may wrap one already formatted by
                // markConnectionParametersContainsMismatch.
                this.method = "markPackageConnectionsContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // The Completed entry reuses the fields left by the last nested connection-parameter
            // walk.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// For each parameter of one connection, flags the parameter when unmatched and then walks
        /// its values-everywhere references.
        /// </summary>
        private void markConnectionParametersContainsMismatch(CBConnection connection, CBServer server)
        {
            this.method = "markConnectionParametersContainsMismatch";
            this.msg = "Starting for connection " + connection.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null Parameters collection ends the walk for this connection.
                if (connection.Parameters != null)
                {
                    foreach (CBParameter parameter in connection.Parameters)
                    {
                        if (!parameter.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(parameter.CatalogBaseObject, server);
                        }
                        // Each parameter's values-everywhere references are walked whether or not
                        // the parameter itself matched.
                        markParameterVauesEverywhereReferencesContainsMismatch(parameter, server);
                    }
                }
            }
            catch (Exception ex)
            {
                // The error message names this method and may wrap a message from the
                // values-everywhere methods below.
                this.method = "markConnectionParametersContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // Only msg is reset, so the Completed entry carries the method text that the
            // values-everywhere methods wrote, including their parameter description.
            this.msg = "Completed";
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Basic)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Logs only at Verbose depth or deeper. parameter.ToString() is put into the method field
        /// rather than msg, so every entry's method text identifies which parameter is being
        /// walked.
        /// </summary>
        private void markParameterVauesEverywhereReferencesContainsMismatch(CBParameter parameter, CBServer server)
        {
            this.method = "markParameterVauesEverywhereReferencesContainsMismatch for parameter: " + parameter.ToString();
            this.msg = "Starting";
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Verbose)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // The && stops before Count is read on a null collection. A null and an empty
                // collection both fall through to the Completed entry.
                if (parameter.ValuesEverywhereReferences != null && parameter.ValuesEverywhereReferences.Count > 0)
                {
                    foreach (CBValueEverywhereReference valueEverywhereReference in parameter.ValuesEverywhereReferences)
                    {
                        if (!valueEverywhereReference.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(valueEverywhereReference.CatalogBaseObject, server);
                        }
                        // Each reference's single value is checked whether or not the reference
                        // itself matched.
                        markParameterValueEveryWhereReferenceValueContainsMismatch(valueEverywhereReference, server);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch keeps the parameter-specific text, so the thrown message reads
                // "CBCatalogCompare.markParameterVauesEverywhereReferencesContainsMismatch for
                // parameter: " followed by the parameter text, a newline and the error.
                this.method = "markParameterVauesEverywhereReferencesContainsMismatch for parameter: " + parameter.ToString();
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // All four fields are reset before the Completed entry because the nested call in the
            // loop overwrote method, level and event type with its own values.
            this.msg = "Completed";
            this.method = "markParameterVauesEverywhereReferencesContainsMismatch for parameter: " + parameter.ToString();
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Verbose)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Checks the one ValuesEverywhereReferenceValue attached to a values-everywhere reference
        /// and flags it when it is present and unmatched.
        /// </summary>
        private void markParameterValueEveryWhereReferenceValueContainsMismatch(CBValueEverywhereReference ValueEverywhereReference, CBServer server)
        {
            this.method = "markParameterValueEveryWhereReferenceValueContainsMismatch for value everywhere reference value: " + ValueEverywhereReference.ToString();
            this.msg = "Starting";
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Verbose)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // The && short-circuits, so a null value is never dereferenced. A present but
                // matched value is left alone.
                if (ValueEverywhereReference.ValuesEverywhereReferenceValue != null && !ValueEverywhereReference.ValuesEverywhereReferenceValue.Comparison.Matched)
                {
                    SetAllParentObjectComparisonContainsMismatch(ValueEverywhereReference.ValuesEverywhereReferenceValue.CatalogBaseObject, server);
                }
            }
            catch (Exception ex)
            {
                // The method text includes ValueEverywhereReference.ToString(), so the error
                // message identifies the reference whose value failed.
                this.method = "markParameterValueEveryWhereReferenceValueContainsMismatch for value everywhere reference value: " + ValueEverywhereReference.ToString();
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // The fields are reset for the Completed entry, matching the start entry apart from
            // the trailing period in msg.
            this.msg = "Completed.";
            this.method = "markParameterValueEveryWhereReferenceValueContainsMismatch for value everywhere reference value: " + ValueEverywhereReference.ToString();
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Verbose)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Flags each unmatched reference of one connection and then walks its mappings. Unlike
        /// markPackageReferencesContainsMismatch, it applies no scope filter, so every reference in
        /// connection.References is visited. Logging happens only at Verbose depth.
        /// </summary>
        private void markConnectionReferencesContainsMismatch(CBConnection connection, CBServer server)
        {
            this.method = "markConnectionReferencesContainsMismatch for connection: " + connection.Name;
            this.msg = "Starting";
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Verbose)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null References collection skips both the reference flags and the mapping
                // walks.
                if (connection.References != null)
                {
                    foreach (CBReference connectionreference in connection.References)
                    {
                        if (!connectionreference.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(connectionreference.CatalogBaseObject, server);
                        }
                        // Mappings are walked for each reference whether or not the reference
                        // matched.
                        markConnectionReferenceMappingsContainsMismatch(connectionreference, server);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch uses the bare method name, so the error message omits the connection
                // name that the start and Completed entries carry.
                this.method = "markConnectionReferencesContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // All four fields are reset because the mapping walk overwrote them with its own
            // values.
            this.msg = "Completed";
            this.method = "markConnectionReferencesContainsMismatch for connection: " + connection.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Verbose)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// For each mapping of one connection reference, flags the mapping when unmatched and then
        /// hands it to markConnectionReferenceMappingValuesEverywhereContainsMismatch. Logging
        /// happens only at Verbose depth.
        /// </summary>
        private void markConnectionReferenceMappingsContainsMismatch(CBReference connectionreference, CBServer server)
        {
            this.method = "markConnectionReferenceMappingsContainsMismatch for connection reference: " + connectionreference.Name;
            this.msg = "Starting";
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Verbose)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // A null ReferenceMappings collection ends the walk for this reference.
                if (connectionreference.ReferenceMappings != null)
                {
                    foreach (CBReferenceMapping connectionreferencemapping in connectionreference.ReferenceMappings)
                    {
                        if (!connectionreferencemapping.Comparison.Matched)
                        {
                            SetAllParentObjectComparisonContainsMismatch(connectionreferencemapping.CatalogBaseObject, server);
                        }
                        // Every mapping, matched or not, is passed on, so values under a matched
                        // mapping are still examined.
                        markConnectionReferenceMappingValuesEverywhereContainsMismatch(connectionreferencemapping, server);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch uses the bare method name without the reference name, and the message
                // is wrapped again by markConnectionReferencesContainsMismatch.
                this.method = "markConnectionReferenceMappingsContainsMismatch";
                this.sourceClass = "CBCatalogCompare";
                this.msg = string.Format("{0}.{1}\nError Message: {2}", this.sourceClass, this.method, ex.Message);
                level = ALog.KLogMessage.LevelType.ERROR;
                eventtype = ALog.KLogMessage.EventType.Other;
                klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");

                throw new System.Exception(msg);

            }

            // The fields are reset because the nested values-everywhere call may have overwritten
            // them, so the Completed entry names this reference again.
            this.msg = "Completed.";
            this.method = "markConnectionReferenceMappingsContainsMismatch for connection reference: " + connectionreference.Name;
            this.eventtype = ALog.KLogMessage.EventType.Input;
            this.level = ALog.KLogMessage.LevelType.INFO;
            if (this.opt.LogDepth >= ALog.KLogMessage.LogDepth.Verbose)
            {
                this.klm = new ALog.KLogMessage(this.sourceClass, this.method, this.msg, this.level, this.eventtype);
                this.klog.writeOneLog(this.klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }        
    }
}
