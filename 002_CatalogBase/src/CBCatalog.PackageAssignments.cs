/*
 * Attaches loaded catalog items to the objects that own them: package-scoped connections go to
 * their package, package-scoped parameters go to their package, and package-connection parameters
 * go to a matching connection already on a package. Each method reads the catalog-level
 * Connections, Packages and Parameters lists and appends to per-object lists that it creates on
 * first use. AssignPackageConnectionParameters reads only package.Connections, so it depends on
 * AssignPackageConnections having filled those lists first. All three methods build their log
 * messages in the shared fields method, msg, level, eventtype and klm, and the LogDepth option
 * decides which messages are written. Any exception is logged as Severe and thrown again as a new
 * Exception that carries the formatted message text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using KLog = ALog.KLog;
using KLogMessage = ALog.KLogMessage;

namespace CatalogBase
{
    public partial class CBCatalog
    {
        #region Methods
        /// <summary>
        /// For every connection with Package scope, this finds the packages that have the same
        /// PackageId and appends the connection to the Connections list of the first such package.
        /// A connection whose PackageId matches no package is attached nowhere. Nothing checks for
        /// duplicates, so a second call appends every connection again.
        /// </summary>
        private void AssignPackageConnections()
        {
            // These fields are shared by the class, so each one is set again here before the
            // message is built; the catch block and the completion step overwrite them later.
            method = "AssignPackageConnections";
            msg = "Starting";
            level = KLogMessage.LevelType.Debug;
            eventtype = KLogMessage.EventType.Begin;
            // LogDepth is cast to int so that levels can be compared as numbers. Start and finish
            // messages are written only at depth Medium or above.
            if (_opt.LogDepth >= KLogMessage.LogDepth.Medium) 
            { 
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // If Connections is null, nothing is assigned and only the start and completion
                // messages can be written.
                if (Connections != null)
                {
                    foreach (CBConnection packageConnection in Connections.Where(pc => pc.Scope == CBConnection.ConnectionManagerScope.Package))
                    {
                        bool found = false;
                        if (Packages != null)
                        {
                            // The Where filter yields only packages whose PackageId equals the
                            // connection's PackageId, so the first package yielded is used and the
                            // break ends the scan. For example, if two packages share PackageId 7,
                            // only the first one in list order gets the connection.
                            foreach (CBPackage package in Packages.Where(pk => pk.PackageId == packageConnection.PackageId))
                            {
                                if (package.PackageId == packageConnection.PackageId)
                                {
                                    found = true;
                                }

                                if (found)
                                {
                                    // The list is created lazily, so a package with no
                                    // package-scoped connection keeps a null Connections list, and
                                    // readers must allow for that.
                                    if (package.Connections == null)
                                    {
                                        package.Connections = new List<CBConnection>(); // initializing 
                                    }
                                    package.Connections.Add(packageConnection); //assigment to parent
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                sourceClass = "CBCatalog";
                method = "AssignPackageConnections";
                // The message begins with a newline and carries only ex.Message. The new Exception
                // thrown below gets this text as its message, and ex is not attached to it.
                msg = String.Format("\n{0}.{1}.Error Message: {2}", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.Severe;
                eventtype = KLogMessage.EventType.Begin;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "AssignPackageConnections";
            msg = "Completed.";
            level = KLogMessage.LevelType.Debug;
            eventtype = KLogMessage.EventType.Begin;
            // This step comes after the try block, so the completion message is not reached when
            // an exception was thrown.
            if (_opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
        /// <summary>
        /// Visits the packages in ascending PackageId order and appends to each package's
        /// Parameters list every Package-scoped parameter with the same PackageId. parameterCount
        /// counts the appended parameters, and packageCount counts every package visited, including
        /// packages that received none. For example, 3 packages with 2, 0 and 1 matching parameters
        /// give counts of 3 and 3.
        /// </summary>
        private void AssignPackageParameters()
        {
            method = "AssignPackageParameters";
            msg = "Starting";
            level = KLogMessage.LevelType.Debug;
            eventtype = KLogMessage.EventType.Begin;
            if (_opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            int parameterCount = 0;
            int packageCount = 0;
            string _type = String.Empty;
            try
            {
                // When Packages is null or empty, all work is skipped and the completion message
                // reports 0 parameters and 0 packages.
                if ((Packages != null) && (Packages.Count > 0))
                {
                    // OrderBy only sets the order of this enumeration, and the Packages list
                    // itself keeps its order. The per-parameter messages therefore appear in
                    // PackageId order.
                    foreach (CBPackage package in Packages.OrderBy(p => p.PackageId))
                    {
                        if ((Parameters != null) && (Parameters.Count > 0))
                        {
                            bool found = false;
                            // Parameters with another scope, such as PackageConnection, pass this
                            // PackageId filter but are dropped by the scope test below. They are
                            // handled by AssignPackageConnectionParameters instead.
                            foreach (CBParameter parameter in Parameters.Where(p => p.PackageId == package.PackageId))
                            {
                                string path = parameter.Path;
                                if (parameter.ParameterScope == CBReference.EnumReferenceScope.Package)
                                {
                                    if(parameter.PackageId == package.PackageId)
                                    {
                                        found = true;
                                    }

                                    if (found)
                                    {
                                        if (package.Parameters == null)
                                        {
                                            package.Parameters = new List<CBParameter>(); //initializing
                                        }
                                        parameterCount++;
                                        package.Parameters.Add(parameter); // assigment to parent
                                        method = "AssignPackageParameters";
                                        // The placeholders put the folder name at {3}, the project
                                        // at {2}, the package at {1} and the parameter at {0},
                                        // giving text like "Added P package parameter to
                                        // [F].Proj.Pkg package". This line reads
                                        // package.Project.Folder.Name, so a package that has no
                                        // Project, or whose Project has no Folder, throws here and
                                        // ends up in the catch.
                                        msg = String.Format("Added {0} package parameter to [{3}].{2}.{1} package", parameter.Name, package.Name, package.Project.Name, package.Project.Folder.Name);
                                        level = KLogMessage.LevelType.Debug;
                                        eventtype = KLogMessage.EventType.Begin;
                                        // A message for each parameter is written only at depth Extreme
                                        // or above, because it produces one telemetry row for
                                        // every parameter.
                                        if (_opt.LogDepth >= KLogMessage.LogDepth.Extreme)
                                        {
                                            klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                                            klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                                        }
                                        // found is cleared after each append, so the next
                                        // parameter has to match again before it is added.
                                        found = false;
                                    }
                                }
                            }
                        }
                        // This count rises whether or not any parameter matched, so it equals the
                        // number of packages visited.
                        packageCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                method = "AssignPackageParameters";
                sourceClass = "CBCatalog";
                msg = String.Format("\n{0}.{1}.Error Message: {2}\n", sourceClass, method, ex.Message);
                level = KLogMessage.LevelType.Severe;
                eventtype = KLogMessage.EventType.Begin;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "AssignPackageParameters";
            msg = String.Format("Completed. - Added {0} package parameter(s) to {1} package(s)", parameterCount.ToString(), packageCount.ToString());
            level = KLogMessage.LevelType.Debug;
            eventtype = KLogMessage.EventType.Begin;
            if (_opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
        /// <summary>
        /// For each package, this takes the package's package-scoped connections and appends to
        /// each one every PackageConnection-scoped parameter that has the same PackageId, IsCM
        /// true, and a Connection whose Name equals the connection's Name. Packages whose
        /// Connections is null are counted but contribute nothing.
        /// </summary>
        private void AssignPackageConnectionParameters()
        {
            method = "AssignPackageConnectionParameters";
            msg = "Starting";
            level = KLogMessage.LevelType.Debug;
            eventtype = KLogMessage.EventType.Begin;
            if (_opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            int parameterCount = 0;
            int packageCount = 0;
            int connectionCount = 0;
            try
            {
                if ((Packages != null) && (Packages.Count > 0))
                {
                    foreach (CBPackage package in Packages)
                    {
                        if (package.Connections != null)
                        {
                            // connectionCount rises once per connection, and only when Parameters
                            // is not empty, so it stays 0 if no parameters were loaded.
                            foreach (CBConnection connection in package.Connections.Where(pc => pc.Scope == CBConnection.ConnectionManagerScope.Package))
                            {
                                if ((Parameters != null) && (Parameters.Count > 0))
                                {
                                    bool found = false;
                                    foreach (CBParameter parameter in Parameters.Where(p => p.ParameterScope == CBReference.EnumReferenceScope.PackageConnection))
                                    {
                                        // Because && short-circuits, parameter.Connection is read
                                        // only after the PackageId, scope and IsCM tests pass; a
                                        // parameter that passes them with a null Connection
                                        // throws. Matching is by connection name within the
                                        // package, so two connections in one package with the same
                                        // name would both receive the parameter.
                                        if ((parameter.PackageId == package.PackageId) && (parameter.ParameterScope == CBReference.EnumReferenceScope.PackageConnection) && (parameter.IsCM == true) && (connection.Name == parameter.Connection.Name))
                                        {
                                            found = true;
                                        }

                                        if (found)
                                        {
                                            if (connection.Parameters == null)
                                            {
                                                connection.Parameters = new List<CBParameter>(); //initializing
                                            }
                                            parameterCount++;
                                            connection.Parameters.Add(parameter); // assigment to parent
                                            // The flag is reset so that each later parameter is
                                            // judged on its own.
                                            found = false;
                                        }
                                    }
                                    connectionCount++;
                                }
                            }
                        }
                        packageCount++;
                    }
                }
            }
            catch (Exception ex)
            {
                method = "AssignPackageConnectionParameters";
                sourceClass = "CBCatalog";
                // The counts passed are those reached before the failure. Because of the argument
                // order, the text lists parameter, then connection, then package counts. For
                // example, parameter 4, package 1 and connection 2 read "parameter count 4,
                // connection count 2, and package count 1".
                msg = String.Format("\n{0}.{1}.Error Message: {2} - at parameter count {3}, connection count {5}, and package count {4}", sourceClass, method, ex.Message, parameterCount.ToString(), packageCount.ToString(), connectionCount.ToString());
                level = KLogMessage.LevelType.Severe;
                eventtype = KLogMessage.EventType.Begin;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "AssignPackageConnectionParameters";
            // {0} is parameterCount, {1} is packageCount and {2} is connectionCount. For example,
            // 5, 2 and 3 give "Added 5 project parameters to 3 connection(s) 2 package(s)".
            msg = String.Format("Completed. - Added {0} project parameters to {2} connection(s) {1} package(s)", parameterCount.ToString(), packageCount.ToString(), connectionCount.ToString());
            level = KLogMessage.LevelType.Debug;
            eventtype = KLogMessage.EventType.Begin;
            if (_opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
        #endregion

        #region Enumerators
        /// <summary>
        /// The values of this enum and the two below are set explicitly, so their numbers stay
        /// fixed even if members are reordered.
        /// </summary>
        public enum CATALOGBASE_APPLICATION
        {
            Other = 0,
            FrameworkApplicationManager = 1
        }

        public enum LOGGING_LEVEL
        {
            None = 0,
            Basic = 1,
            Performance = 2,
            Verbose = 3,
            RuntimeLineage = 4,
            Customized = 5
        }

        public enum SERVER_OPERATION_ENCRYPTION_LEVEL
        {
            None = 0,
            PerExecution = 1,
            PerProject = 2
        }
        #endregion
    }
}
