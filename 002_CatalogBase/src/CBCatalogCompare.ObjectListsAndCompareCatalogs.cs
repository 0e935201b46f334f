/*
 * Walks a catalog folder's projects, packages, connections and environments, rebuilding each child
 * collection as a new list of the same objects, and drives the comparison of two servers'
 * catalogs. returnProjects is the entry point for projects: per project it calls the project-level
 * helpers, and returnPackages in turn calls the package-level helpers, with both paths reaching
 * returnConnectionParameters for each connection. returnEnvironments likewise calls
 * returnEnvironmentVariables, which formats each variable through
 * returnCBEnvironmentVariableValue. The logging methods share the class fields method, msg,
 * eventtype, level and klm, so each nested call overwrites them and each method sets them again
 * before its own completion or error entry. compareCatalogsMain stores the options, runs
 * compareCatalogs, then marks mismatches on both servers.
 */
using ALog;
using CatalogBase;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CatalogBase
{
    partial class CBCatalogCompare
    {
        #region Folder Processes
        /// <summary>
        /// Returns the folder's projects in their original order after replacing each project's
        /// parameter, reference, connection and package lists with the lists built by the helpers
        /// below. The projects are modified in place, so the folder's own project objects carry the
        /// new child lists too. A null or empty folder.Projects yields an empty list, not null.
        /// </summary>
        private List<CBProject> returnProjects(CBFolder folder)
        {
            {
                // Every log entry in this class is built from the shared fields msg, method,
                // eventtype and level, so they are set here before the Enter entry is created.
                msg = "Starting";
                method = "returnProjects for folder: " + folder.Name;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Info;
                // Progress entries are written only when the options ask for depth One or more;
                // the error entries in the catch blocks are written at any depth.
                if (opt.LogDepth >= KLogMessage.LogDepth.One)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }

                // A new list is returned even when nothing is added, so callers can assign the
                // result without a null check.
                List<CBProject> outputs = new List<CBProject>();
                try
                {
                    // Guarding on both null and Count keeps the loop off a null list; with no
                    // projects the method falls through to the completion entry and returns the
                    // empty list.
                    if (folder.Projects != null && folder.Projects.Count > 0)
                    {
                        foreach (CBProject project in folder.Projects)
                        {
                            // Each child list is replaced only when it already holds items, so a
                            // null list stays null and an empty list keeps its own instance.
                            if (project.Parameters != null && project.Parameters.Count > 0)
                            {
                                project.Parameters = returnProjectParameters(project);
                            }

                            if (project.References != null && project.References.Count > 0)
                            {
                                project.References = returnProjectReferences(project);
                            }

                            // Connections is checked only for null, so an empty connection list is
                            // also passed to returnProjectConnections, which returns a new empty
                            // list in its place.
                            if (project.Connections != null)
                            {
                                project.Connections = returnProjectConnections(project);
                            }

                            if (project.Packages != null && project.Packages.Count > 0)
                            {
                                project.Packages = returnPackages(project);
                            }

                            // The same project object is added after its lists were updated, so
                            // outputs and folder.Projects hold the same projects in the same
                            // order.
                            outputs.Add(project);
                        }
                    }

                }
                catch (Exception e)
                {
                    // method is set again because the helpers called in the loop overwrite the
                    // shared field; without this the error entry would carry the name of the last
                    // helper that ran.
                    method = "returnProjects for folder: " + folder.Name;
                    msg = "Error Message: " + e.Message;
                    eventtype = KLogMessage.EventType.Enter;
                    level = KLogMessage.LevelType.Error;
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                    // A bare throw rethrows the caught exception with its stack trace, so the
                    // error is logged here and again by any enclosing method in this class that
                    // catches it, such as this one for its helpers.
                    throw;
                }
                msg = "Completed. Added " + outputs.Count.ToString() + " projects to folder.";
                // Reset for the same reason as in the catch block: the helper calls replaced
                // method with their own names, and for a folder named Sales the entry must read
                // returnProjects for folder: Sales again.
                method = "returnProjects for folder: " + folder.Name;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Info;
                if (opt.LogDepth >= KLogMessage.LogDepth.One)
                {
                    klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                    klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                }
                return outputs;
            }
        }

        #endregion
        #region Project Processes
        /// <summary>
        /// Copies the project's references into a new list in the same order; the reference objects
        /// are shared, not cloned, so a change made through the result is also seen through the
        /// project. A null or empty list yields an empty result.
        /// </summary>
        private List<CBReference> returnProjectReferences(CBProject project)
        {
            method = "returnProjectReferences for project: " + project.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            List<CBReference> outputs = new List<CBReference>();


            try
            {
                // The null check comes first in the condition, so Count is never read on a null
                // list.
                if (project.References != null && project.References.Count > 0)
                {
                    foreach (CBReference reference in project.References)
                    {
                        string refName = reference.Name;

                        // Every reference is added, so the result has exactly as many items as
                        // project.References unless an exception stops the loop.
                        outputs.Add(reference);
                    }
                }
            }
            catch (Exception e)
            {
                method = "returnProjectReferences for project: " + project.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // The rethrown exception reaches returnProjects, whose own catch logs it a second
                // time with the folder name.
                throw;
            }

            method = "returnProjectReferences for project: " + project.Name;
            // The completion message embeds the project name and count; a project named Etl with
            // three references logs Completed. Etl.References.Count: 3.
            msg = "Completed. " + project.Name + ".References.Count: " + outputs.Count;
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;
        }

        /// <summary>
        /// Returns the project's parameters in a new list holding the same objects in the same
        /// order; the parameter objects are not altered. A null or empty Parameters list gives an
        /// empty result, and any exception inside the loop is logged with the project name and
        /// rethrown.
        /// </summary>
        private List<CBParameter> returnProjectParameters(CBProject project)
        {
            method = "returnProjectParameters for project: " + project.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            List<CBParameter> outputs = new List<CBParameter>();

            try
            {
                // Only reached from returnProjects when Parameters has items, but the check keeps
                // the method usable on its own with a null or empty list.
                if (project.Parameters != null && project.Parameters.Count > 0)
                {
                    foreach (CBParameter prmtr in project.Parameters)
                    {
                        string parmName = prmtr.Name;

                        string parmVal = string.Empty;

                        if (prmtr.ValueState == CBParameter.ParameterValueState.Referenced)
                        {
                            parmVal = prmtr.Name + "-->" + prmtr.ReferencedVariableName;
                        }
                        else if (prmtr.ValueState == CBParameter.ParameterValueState.Literal)
                        {
                            if (prmtr.Sensitive)
                            {
                                parmVal = prmtr.Name + "-->" + "*****";
                            }
                            else
                            {
                                parmVal = prmtr.Name + "-->" + prmtr.DefaultValue.ToString();
                            }
                        }
                        else { string v = prmtr.Name; }
                        

                        // Every parameter is added whatever its ValueState, so the count logged
                        // below matches the source list unless an exception stops the loop.
                        outputs.Add(prmtr);
                    }
                }


            }
            catch (Exception e)
            {
                method = "returnProjectParameters for project: " + project.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "returnProjectParameters for project: " + project.Name;
            msg = "Completed. Added " + outputs.Count.ToString() + " project parameters to project.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;
        }

        /// <summary>
        /// Builds a new list of the project's connections and, on the way, replaces each
        /// connection's Parameters with the list from returnConnectionParameters; the connection
        /// objects are modified in place and are the same ones returned.
        /// </summary>
        private List<CBConnection> returnProjectConnections(CBProject project)
        {
            method = "returnProjectConnections for project: " + project.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            List<CBConnection> outputs = new List<CBConnection>();
            try
            {
                // The Count check makes an empty connection list produce an empty result, which is
                // the case returnProjects relies on when it passes an empty list through.
                if (project.Connections != null && project.Connections.Count > 0)
                {
                    foreach (CBConnection conn in project.Connections)
                    {
                        string connName = conn.Name;

                        // returnConnectionParameters overwrites the shared logging fields, which
                        // is why the completion entry below sets method again before writing.
                        List<CBParameter> connParams = returnConnectionParameters(conn);
                        // The assignment happens for every connection, so a null Parameters
                        // becomes an empty list, since returnConnectionParameters returns an empty
                        // list in that case.
                        conn.Parameters = connParams;

                        outputs.Add(conn);
                    }
                }

            }
            catch (Exception e)
            {
                method = "returnProjectConnections for project: " + project.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "returnProjectConnections for project: " + project.Name;
            msg = "Completed. Added " + outputs.Count.ToString() + " project connections to project.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;
        }

        #endregion
        #region Package Processes
        /// <summary>
        /// Returns the project's packages in order after replacing, per package, its parameter,
        /// reference and connection lists with rebuilt ones. Each list is replaced only when it
        /// holds at least one item, so null stays null and an empty list is kept as is; unlike
        /// returnProjects, a package with an empty connection list is left untouched rather than
        /// given a new empty list.
        /// </summary>
        private List<CBPackage> returnPackages(CBProject project)
        {
            method = "returnPackagesfor project: " + project.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            List<CBPackage> outputs = new List<CBPackage>();

            try
            {
                // A null or empty package list returns an empty list; returnProjects does not
                // reach this case because it calls this method only when Packages has items.
                if (project.Packages != null && project.Packages.Count > 0)
                {
                    foreach (CBPackage package in project.Packages)//iteratring through the package objects from the CBProject packages class member.
                    {
                        //**** Parameters ****
                        if (package.Parameters != null && package.Parameters.Count > 0)
                        {
                            package.Parameters = returnPackageParameters(package);
                        }
                        

                        //**** References ****
                        if (package.References != null && package.References.Count > 0)
                        {
                            package.References = returnPackageReferences(package);
                        }

                        //**** Connections ****
                        if (package.Connections != null && package.Connections.Count > 0)
                        {
                            package.Connections = returnPackageConnections(package);
                        }

                        outputs.Add(package);//add the package to the packages list.

                    }
                }
            }
            catch (Exception e)
            {
                // method is reset because the helpers called per package leave their own names in
                // the shared field.
                method = "returnPackagesfor project: " + project.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "returnPackagesfor project: " + project.Name;
            // The logged count is the number of packages walked, which equals
            // project.Packages.Count when no exception was raised.
            msg = "Completed. Added " + outputs.Count.ToString() + " packages to project.";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;
        }

        /// <summary>
        /// Same copy as returnProjectReferences but for a package: a new list of the same reference
        /// objects in the same order, empty when the package has none.
        /// </summary>
        private List<CBReference> returnPackageReferences(CBPackage package)//takes a package and returns all the associated references in a list of CBReferences
        {
            method = "returnPackageReferences for package: " + package.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            List<CBReference> outputs = new List<CBReference>();//creates a new list that is capable of holding references

            try
            {
                // Called from returnPackages only when References has items, so the empty branch
                // matters only for other callers.
                if (package.References != null && package.References.Count > 0)
                {
                    foreach (CBReference reference in package.References)//iteretaor through each reference in the package's references list
                    {
                        string refName = reference.Name;

                        outputs.Add(reference);//add the reference to the package's reference list
                    }
                }
            }
            catch (Exception e)
            {
                method = "returnPackageReferences for package: " + package.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }

            method = "returnPackageReferences for package: " + package.Name;
            msg = "Completed. Added " + outputs.Count.ToString() + " package references to package.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;//return the package's references
        }

        /// <summary>
        /// Mirrors returnProjectParameters for a package: each parameter object is added unchanged,
        /// so the result has the same items and order as package.Parameters.
        /// </summary>
        private List<CBParameter> returnPackageParameters(CBPackage package)// takes a package and returns all the associated parameters.
        {
            method = "returnPackageParameters for package: " + package.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            List<CBParameter> outputs = new List<CBParameter>();//create a new list that is capable of holding CBParameter's

            try
            {
                if (package.Parameters != null && package.Parameters.Count > 0)
                {
                    foreach (CBParameter parameter in package.Parameters)//iterate through each parameter in the package's Parameter's list.
                    {
                        string parmName;
                        parmName = parameter.Name;

                        string parmVal = string.Empty;

                        if (parameter.ValueState == CBParameter.ParameterValueState.Referenced)//if the parameters value state is being referenced
                        {
                            parmVal = parameter.Name + "-->" + parameter.ReferencedVariableName;//record the name of the referenced variable
                        }
                        else if (parameter.ValueState == CBParameter.ParameterValueState.Literal)//if the parameters value state is literal.
                        {
                            if (parameter.Sensitive == true)//if the parameter is sensitive
                            {
                                parmVal = parameter.Name + "-->" + "*****";//record the parameter name and obsfucate the value
                            }
                            else//if the parameter is not sensitive
                            {
                                parmVal = parameter.Name + "-->" + parameter.DefaultValue.ToString();//otherwise return the value
                            }
                        }

                            // Added for every ValueState, including states other than Referenced
                            // and Literal.
                            outputs.Add(parameter);//add the parameter to the package's parameter list.

                    }
                }
            }
            catch (Exception e)
            {
                // The error entry names the package, while returnPackages logs the same exception
                // again with the project name before rethrowing it.
                method = "returnPackageParameters for package: " + package.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "returnPackageParameters for package: " + package.Name;
            msg = "Completed. Added " + outputs.Count.ToString() + " package parameters to package.";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;//return the parameters list
        }

        /// <summary>
        /// Works like returnProjectConnections but for a package: each connection's Parameters is
        /// replaced through returnConnectionParameters and the same connection objects are returned
        /// in order.
        /// </summary>
        private List<CBConnection> returnPackageConnections(CBPackage package)
        {
            method = "returnPackageConnections for package: " + package.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            List<CBConnection> outputs = new List<CBConnection>();
            try
            {
                // returnPackages calls this only when Connections has items, so in that path the
                // result is never empty unless an exception is raised.
                if (package.Connections != null && package.Connections.Count > 0)
                {
                    foreach (CBConnection conn in package.Connections)//foreach connection in the package's connection class member
                    {
                        string connName;
                        connName = conn.Name;

                        List<CBParameter> connParams = returnConnectionParameters(conn);//return a list of the connection's parameters.
                        conn.Parameters = connParams;//set  the connection's parameter list.

                        outputs.Add(conn);//add the connection to the package's connection's list.
                    }
                }

            }
            catch (Exception e)
            {
                method = "returnPackageConnections for package: " + package.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "returnPackageConnections for package: " + package.Name;
            msg = "Completed. Added " + outputs.Count.ToString() + " package connections to package.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;
        }
#endregion
        #region Connection Processes
        /// <summary>
        /// The lowest step of the project and package walks: returns the connection's parameters as
        /// a new list of the same objects in the same order, and an empty list when Parameters is
        /// null or empty, which lets both callers assign the result straight to
        /// connection.Parameters.
        /// </summary>
        private List<CBParameter> returnConnectionParameters(CBConnection connection)//takes a connection and returns a list of CBParamters.
        {
            method = "returnConnectionParameters for Connection: " + connection.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            List<CBParameter> outputs = new List<CBParameter>();//creates a new list capable of holding CBParameters
            try
            {
                // An empty or null source skips the loop, and the completion entry then reports
                // zero added.
                if (connection.Parameters != null && connection.Parameters.Count > 0)
                {
                    foreach (CBParameter parameter in connection.Parameters)//iterator through each CBParamete in the connection's Parameter list.
                    {
                        string parmName;
                        parmName = parameter.Name;

                        string parmVal = string.Empty;

                        if (parameter.ValueState == CBParameter.ParameterValueState.Referenced)//if the parameter's value state is equal to referenced.
                        {
                            parmVal = parameter.Name + "-->" + parameter.ReferencedVariableName;//record the parameter's name and record the variable that is being referenced.
                        }
                        else if (parameter.ValueState == CBParameter.ParameterValueState.Literal)//if the parameter value state is set to literal.
                        {
                            if (parameter.Sensitive == true)//if the parameter is sensitive.
                            {
                                parmVal = parameter.Name + "-->" + "*****";//record the name and obsfcatetes the value.
                            }
                            else//if the parameter is not sensitive
                            {
                                parmVal = parameter.Name + "-->" + parameter.DefaultValue.ToString();//record teh parameter name and add the value.
                            }
                        }
                        outputs.Add(parameter);//add the parameter to the connection's parmaeter list.
                    }
                }

            }
            catch (Exception e)
            {
                method = "returnConnectionParameters for Connection: " + connection.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "returnConnectionParameters for Connection: " + connection.Name;
            // The logged count always equals the size of the returned list; for a connection with
            // four parameters it reads Completed. Added 4 connection parameters to connection.
            msg = "Completed. Added " + outputs.Count.ToString() + " connection parameters to connection";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;//return the conneciton's list of parameters.
        }
        #endregion
        #region Environment processes
        /// <summary>
        /// Returns the folder's environments in order after replacing each one's
        /// EnvironmentVariables with the list from returnEnvironmentVariables; the environment
        /// objects are changed in place. A null Environments gives an empty list without a count
        /// entry, while an empty one still logs its zero count at depth Two.
        /// </summary>
        private List<CBEnvironment> returnEnvironments(CBFolder folder)
        {
            method = "returnEnvironments for folder: " + folder.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            List<CBEnvironment> outputs = new List<CBEnvironment>();
            try
            {
                if (folder.Environments != null)
                {
                    // The count entry reuses the Enter event and Info level set above; a folder
                    // named Prod with two environments logs Prod.Environments.Count: 2.
                    msg = folder.Name + ".Environments.Count: " + folder.Environments.Count.ToString();
                    // This detail entry needs depth Two, so at depth One only the start and
                    // completion entries appear.
                    if (opt.LogDepth >= KLogMessage.LogDepth.Two)
                    {
                        klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                        klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                    }
                    if (folder.Environments.Count > 0)
                    {
                        foreach (CBEnvironment environment in folder.Environments)
                        {
                            // The nested call replaces method and msg in the shared fields, so the
                            // completion entry below resets both.
                            List<CBEnvironmentVariable> environmentVariables = returnEnvironmentVariables(environment);

                            // Assigned for every environment, so a null EnvironmentVariables
                            // becomes an empty list because returnEnvironmentVariables returns an
                            // empty list when its source is null.
                            environment.EnvironmentVariables = environmentVariables;

                            outputs.Add(environment);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                method = "returnEnvironments for folder: " + folder.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "returnEnvironments for folder: " + folder.Name;
            msg = "Completed. Added " + outputs.Count.ToString() + " environments to folder.";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;

        }

        /// <summary>
        /// Returns the environment's variables as a new list of the same objects in the same order,
        /// empty when the source is null or empty. Each variable is passed through
        /// returnCBEnvironmentVariableValue, so an exception raised while formatting any value is
        /// logged here with the environment name and rethrown, and no list is returned.
        /// </summary>
        private List<CBEnvironmentVariable> returnEnvironmentVariables(CBEnvironment environment)
        {
            method = "returnEnvironmentVariables for environment: " + environment.Name;
            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            List<CBEnvironmentVariable> outputs = new List<CBEnvironmentVariable>();

            try
            {
                // The null check precedes the Count read, so a null list never raises here.
                if (environment.EnvironmentVariables != null && environment.EnvironmentVariables.Count > 0)
                {
                    foreach (CBEnvironmentVariable ev in environment.EnvironmentVariables)
                    {
                        string evName = ev.Name;

                        string evValue = returnCBEnvironmentVariableValue(ev);

                        string evLine = evName + ": " + evValue;

                        // The variable object itself is added, not the formatted text.
                        outputs.Add(ev);
                    }
                }


            }
            catch (Exception e)
            {
                method = "returnEnvironmentVariables for environment: " + environment.Name;
                msg = "Error Message: " + e.Message;
                eventtype = KLogMessage.EventType.Enter;
                level = KLogMessage.LevelType.Error;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw;
            }
            method = "returnEnvironmentVariables for environment: " + environment.Name;
            msg = "Completed. Added " + outputs.Count.ToString() + " environment variables to environment.";
            eventtype = KLogMessage.EventType.Enter;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            return outputs;
        }
        /// <summary>
        /// method that takes a CBEnvironmentVariable and returns the string value.
        /// </summary>
        /// <param name="ev"></param>
        /// <returns></returns>
        public string returnCBEnvironmentVariableValue(CBEnvironmentVariable ev)
        {
            // Turns a variable into display text: masked when sensitive, quoted for text types, a
            // bracketed tag for types whose value is not shown, and the value's own ToString for
            // everything else.
            string ret = string.Empty;

            // Sensitivity is checked first, so a sensitive variable comes out as ***** whatever
            // its DataType, and its Value is never read.
            if (ev.Sensitive == true)
            {
                ret = "*****";
            }
            else
            {
                // DataType is matched as an exact, case-sensitive string, so a value such as
                // string in lower case, or Int32, falls to the default branch.
                switch (ev.DataType)
                {
                    case "String":
                        // Text types are wrapped in double quotes; a String variable holding abc
                        // yields "abc" with the quote characters included.
                        ret = "\"" + ev.Value.ToString() + "\"";

                        break;
                    case "Char":
                        ret = "\"" + ev.Value.ToString() + "\"";

                        break;
                    // These types return only a bracketed tag such as [Byte] and do not read
                    // Value.
                    case "Byte":
                        ret = "[Byte]";

                        break;
                    case "DBNull":
                        // DBNull and Empty map to the fixed tags [NULL] and [Empty], so no
                        // ToString call is made on their values.
                        ret = "[NULL]";

                        break;
                    case "Empty":
                        ret = "[Empty]";

                        break;
                    case "Object":
                        ret = "[Object]";

                        break;
                    case "SByte":
                        ret = "[SByte]";

                        break;
                    default:
                        // Any other DataType, such as Int32 holding 42, returns Value.ToString(),
                        // here 42 without quotes; number types format with the current culture, so
                        // a Double of 1.5 can show as 1,5 on some systems.
                        ret = ev.Value.ToString();
                        break;
                }
            }
            return ret;
        }
        #endregion

        #region Compare Catalogs
        /// <summary>
        /// Takes the options, compares the catalogs of both servers and marks the containers holding mismatches.
        /// </summary>
        /// <param name="_opt"></param>
        public void compareCatalogsMain(CBOptions _opt)
        {
            method = "compareCatalogsMain";
            msg = "Starting";
            eventtype = KLogMessage.EventType.Leave;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            // opt is replaced with the supplied options before compareCatalogs runs, because that
            // method reads opt.LogDepth for its own entries.
            opt = _opt;
          
            try
            {
                // markContainsMismatch runs only after compareCatalogs has finished without an
                // exception.
                compareCatalogs();

                // Both servers are marked separately, first Server0 then Server1; an exception
                // from the first call stops the second.
                markContainsMismatch(this.Server0);
                markContainsMismatch(this.Server1);
            }
            catch (Exception e)
            {
                method = "compareCatalogsMain";
                // sourceClass is set to this fixed class name before formatting, and the shared
                // field keeps that value for later entries.
                sourceClass = "CBCatalogCompare";
                // If compareCatalogs failed with message X, its own catch already threw
                // CBCatalogCompare.compareCatalogs, a line break, Error Message: X, so the text
                // here nests it as CBCatalogCompare.compareCatalogsMain, a line break, Error
                // Message: followed by that whole message.
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Enter;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // A new Exception carrying only the formatted text replaces the caught one, so
                // callers see the general Exception type and the nested message rather than the
                // original exception type and stack.
                throw new Exception(msg);
            }
            method = "compareCatalogsMain";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Leave;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }
        /// <summary>
        /// Clears earlier comparison results and compares the catalogs of the two servers.
        /// </summary>
        public void compareCatalogs()
        {
            method = "compareCatalogs";
            msg = "Starting";
            eventtype = KLogMessage.EventType.Leave;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // Nothing is compared unless both servers are set; with either one null the block
                // is skipped, yet Compared is still set to true below.
                if (_cbserver0 != null && _cbserver1 != null) //if both servers exist
                {
                    // Both servers are cleared before any compare step runs, so markers from an
                    // earlier run are not mixed with this one.
                    clearComparisonMatches(_cbserver0);
                    clearComparisonMatches(_cbserver1);

                    // Each level's Comparison object takes the Path of the object it belongs to,
                    // at server, CBIS and catalog level, before the compare steps run; a null CBIS
                    // or Catalog raises a NullReferenceException here, which the catch logs and
                    // rethrows as a plain Exception.
                    _cbserver0.Comparison.Path = _cbserver0.Path;
                    _cbserver1.Comparison.Path = _cbserver1.Path;

                    _cbserver0.CBIS.Comparison.Path = _cbserver0.CBIS.Path;
                    _cbserver1.CBIS.Comparison.Path = _cbserver1.CBIS.Path;

                    _cbserver0.CBIS.Catalog.Comparison.Path = _cbserver0.CBIS.Catalog.Path;
                    _cbserver1.CBIS.Catalog.Comparison.Path = _cbserver1.CBIS.Catalog.Path;

                    //set the equality markers for the catalog properties and folders inside the catalog
                    compareCatalogProperties();
                    // Catalog properties are compared first, then folders; the container
                    // evaluation below runs only after both have set their equality markers.
                    compareFolders();

                    //evaluate each of the containers in the CBIS to see if there are any areas that need further comparison.
                    setContainerComparison(_cbserver0);
                    // Each server's containers are evaluated on their own, server 0 first, after
                    // the shared compare steps.
                    setContainerComparison(_cbserver1);
                }
                // Compared is set inside the try, so it stays at its previous value when any step
                // throws.
                this.Compared = true;//mark the comparison flag to true
            }
            catch (Exception e)
            {
                method = "compareCatalogs";
                sourceClass = "CBCatalogCompare";
                msg = string.Format("{0}.{1}\nError Message: {2}", sourceClass, method, e.Message);
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Enter;
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // The rethrown message has the same class.method, line break, Error Message form,
                // and compareCatalogsMain wraps it once more when it calls this method.
                throw new Exception(msg);
            }
            method = "compareCatalogs";
            msg = "Completed";
            eventtype = KLogMessage.EventType.Leave;
            level = level = KLogMessage.LevelType.Info;
            if (opt.LogDepth >= KLogMessage.LogDepth.One)
            {
                klm = new KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        #endregion
    }
}
