/*
 * Compares the catalogs loaded from two servers and marks each object that has a counterpart on
 * the other side by setting its Comparison.Matched flag to true. compareFolders drives the
 * descent: folders, then environments and their variables, then projects with their parameters,
 * references and connections, and then connection parameters; compareCatalogProperties is a
 * separate top-level pass. Every level pairs objects with a nested loop over both sides and never
 * breaks out of the inner loop, so each same-name pair is visited, including duplicates. Options
 * on opt decide which differences are ignored. All methods share the instance fields method, msg,
 * level, eventtype and klm for logging, so each method resets them before every log write.
 */
using System;
using System.Linq;
using ALog;

namespace CatalogBase
{
    internal partial class CBCatalogCompare
    {
        #region Methods

        /// <summary>
        /// Marks catalog properties that exist on both servers under the same name and hold equal
        /// values. With opt.IgnoreCatalogProperties set, a matching name is enough. It works only
        /// on the catalog-level property lists and calls no other compare method.
        /// </summary>
        private void compareCatalogProperties()
        {
            // method is a shared field that every compare method overwrites, so it must be set
            // here before the Starting entry is built.
            method = "compareCatalogProperties";

            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;
            // Starting and Completed entries are written only when the log depth is at least Medium.
            // Errors are always written.
            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                // The entry is tagged Essential even though it is only written when LogDepth is at
                // least Medium. The gate sits on the if above, not on the message.
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // Both lists must be non-null and hold at least one entry. If either side is
                // empty, no property on either side is marked, and every Matched flag keeps the
                // value it already had.
                if (_cbserver0.CBIS.Catalog.CatalogProperties != null &&
                    _cbserver1.CBIS.Catalog.CatalogProperties != null &&
                    _cbserver0.CBIS.Catalog.CatalogProperties.Count > 0 &&
                    _cbserver1.CBIS.Catalog.CatalogProperties.Count > 0)
                {
                    // bMatched holds the outcome for the current (cp0, cp1) pair only. It is
                    // cleared whenever a match has been recorded.
                    bool bMatched = false;
                    // Sorting by Name only fixes the order in which pairs are visited; the set of
                    // marked properties is the same either way. Every cp0 is tried against every
                    // cp1, so 10 and 12 properties cost 120 comparisons.
                    foreach (CBCatalogProperty cp0 in _cbserver0.CBIS.Catalog.CatalogProperties.OrderBy(cp => cp.Name))
                    {
                        // The flag is cleared per outer item so that no result from the previous
                        // cp0 carries into the first cp1 of this one.
                        bMatched = false;
                        foreach (CBCatalogProperty cp1 in _cbserver1.CBIS.Catalog.CatalogProperties.OrderBy(cp => cp.Name))
                        {
                            // Names are compared with ==; the value check below is reached only
                            // for same-name pairs.
                            if (cp0.Name == cp1.Name)
                            {
                                if (cp0.Value == cp1.Value)
                                {
                                    bMatched = true;
                                }
                                else
                                {
                                    // Whatever the difference is, if the user chooses to ignore
                                    // catalog properties, it's as though the two objects are
                                    // matched.
                                    if (opt.IgnoreCatalogProperties)
                                    {
                                        // A same-name pair with different values still counts as a
                                        // match here, because the option suppresses value
                                        // differences.
                                        bMatched = true;
                                    }
                                }
                            }
                            // The inner loop does not break after a match. If server1 holds two
                            // properties with cp0's name, both are marked, along with cp0.
                            if (bMatched)
                            {
                                // We've got a match
                                cp0.Comparison.Matched = true;
                                // Matched is only ever set to true in this method. A pair that
                                // fails leaves both flags as they were, so a true from an earlier
                                // pass stays true.
                                cp1.Comparison.Matched = true;
                                // Without this reset the flag would stay true and mark every later
                                // cp1 in the inner loop, whatever its name.
                                bMatched = false; // reset for next round
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // method and sourceClass are restored here because the shared fields may hold
                // values from another method by the time the exception arrives.
                method = "compareCatalogProperties";
                sourceClass = "CBCatalogCompare";

                // With e.Message "X", the text becomes
                // "CBCatalogCompare.compareCatalogProperties", a newline, then "Error Message: X".
                msg = $"{sourceClass}.{method}\nError Message: {e.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level,
                       eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                // Only the message is carried into the new Exception, not the original exception
                // type. A caller that catches it and runs the same pattern wraps the text again,
                // so messages nest one level per method on the call chain.
                throw new Exception(msg);
            }
            // The shared fields are set again before the Completed entry because, in the methods
            // built like this one, nested calls overwrite them.
            method = "compareCatalogProperties";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;

            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Pairs the folders of the two catalogs by name and marks both folders of each pair. For
        /// every pair it then compares the environments and the projects inside them, so this call
        /// drives most of the comparison below the catalog level.
        /// </summary>
        private void compareFolders()
        {
            method = "compareFolders";

            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // There is no Count check here. An empty list simply runs the loop zero times, so
                // no folder and nothing beneath it is marked.
                if (_cbserver0.CBIS.Catalog.Folders != null &&
                    _cbserver1.CBIS.Catalog.Folders != null)
                {
                    bool bMatched = false;
                    // Outer and inner lists are both sorted by name. That sets the order of the
                    // nested compareEnvironments and compareProjects calls, not which pairs match.
                    foreach (CBFolder cf0 in _cbserver0.CBIS.Catalog.Folders.OrderBy(f => f.Name))
                    {
                        bMatched = false;
                        foreach (CBFolder cf1 in _cbserver1.CBIS.Catalog.Folders.OrderBy(f => f.Name))
                        {
                            // Only the name decides a folder match; no folder property is
                            // compared.
                            if (cf0.Name == cf1.Name)
                                bMatched = true;
                            if (bMatched)
                            {
                                // We've got a match
                                cf0.Comparison.Matched = true;
                                cf1.Comparison.Matched = true;
                                bMatched = false; // reset for next round
                                // Environments are compared before projects, once for each
                                // same-name folder pair. Duplicate folder names therefore repeat
                                // both nested comparisons for every pairing.
                                compareEnvironments(cf0, cf1);
                                // Compare the projects in the other repo against the project in this repo
                                compareProjects(cf0, cf1);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                method = "compareFolders";
                sourceClass = "CBCatalogCompare";

                msg = $"{sourceClass}.{method}\nError Message: {e.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level,
                       eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // compareEnvironments and compareProjects overwrote the shared method field, so it is
            // restored here; otherwise the Completed entry would carry the last nested method's
            // name.
            method = "compareFolders";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;

            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Pairs the environments of two already-matched folders by name and marks both sides of
        /// each pair. For every pair it then compares the variables through
        /// compareEnvironmentVariables.
        /// </summary>
        private void compareEnvironments(CBFolder folder0, CBFolder folder1)
        {
            method = "compareEnvironments";

            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {

                // Both lists must be non-null and non-empty. An empty side leaves every
                // environment in the other folder unmarked.
                if (folder0.Environments != null &&
                    folder1.Environments != null &&
                    folder0.Environments.Count > 0 &&
                    folder1.Environments.Count > 0)
                {
                    bool bMatched = false;
                    // Iterate over the environments in the repo in the first folder
                    foreach (CBEnvironment env0 in folder0.Environments.OrderBy(e => e.Name))
                    {
                        bMatched = false;
                        // Now, compare this environment with each environment in the second folder
                        foreach (CBEnvironment env1 in folder1.Environments.OrderBy(e => e.Name))
                        {
                            // As with folders, the name alone decides an environment match.
                            if (env0.Name == env1.Name)
                                bMatched = true;
                            if (bMatched)
                            {
                                // We've got a match
                                env0.Comparison.Matched = true;
                                env1.Comparison.Matched = true;
                                bMatched = false; // reset for next round
                                // compareEnvironmentVariables is called once for each same-name
                                // pair, after both environments are already marked, so a variable
                                // mismatch never clears the environment's own flag.
                                compareEnvironmentVariables(env0, env1);
                            }
                        }

                    }

                }

            }
            catch (Exception e)
            {
                method = "compareEnvironments";
                sourceClass = "CBCatalogCompare";

                msg = $"{sourceClass}.{method}\nError Message: {e.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level,
                       eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // Restored because compareEnvironmentVariables overwrote the shared method field.
            method = "compareEnvironments";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;

            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Marks variables of two environments that agree on Name, DataType and Sensitive and whose
        /// values are judged equal under the options. Non-sensitive values are tried as exact
        /// strings, then as lowercase strings when case is ignored, then as decimals when both
        /// sides are numeric. Sensitive values match only when opt.IgnoreSensitiveValuesDoNotMatch
        /// is set.
        /// </summary>
        public void compareEnvironmentVariables(CBEnvironment environment0, CBEnvironment environment1)
        {
            method = "compareEnvironmentVariables";

            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // Declared outside the null check. It is reset per outer variable and after each
                // recorded match.
                bool bMatched = false;

                // There is no Count check; an empty list just skips the loops.
                if (environment0.EnvironmentVariables != null &&
                    environment1.EnvironmentVariables != null)
                {
                    // Iterate through the Environment Variables for the first environment
                    foreach (CBEnvironmentVariable v0 in environment0.EnvironmentVariables.OrderBy(ev => ev.Name))
                    {
                        bMatched = false;
                        // Iterate through the Environment Variables for the second environment
                        foreach (CBEnvironmentVariable v1 in environment1.EnvironmentVariables.OrderBy(ev => ev.Name))
                        {
                            // Name, DataType and Sensitive must all agree before the values
                            // are considered. A variable whose type changed between servers
                            // never matches. When variable values are ignored, agreeing on these
                            // is enough.
                            if (v0.Name == v1.Name && v0.DataType == v1.DataType && v0.Sensitive == v1.Sensitive)
                            {
                                // With values ignored, agreement on Name, DataType and Sensitive
                                // is enough, and no value is read, so null values do no harm on
                                // this path.
                                if (opt.IgnoreCatalogEnvironmentVariableValues)
                                {
                                    bMatched = true;
                                }
                                else if (!v0.Sensitive)
                                {
                                    // Sensitive is known to be equal on both sides here, so
                                    // testing v0 alone covers v1.
                                    if (opt.IgnoreCaseSensitivityForValues)
                                    {
                                        // ToLower uses the current culture. If Value is null,
                                        // ToString throws here, and the outer catch logs and
                                        // rethrows the error.
                                        if (v0.Value.ToString().ToLower() == v1.Value.ToString().ToLower())
                                        {
                                            bMatched = true;
                                        }
                                    }
                                    else if (v0.Value.ToString() == v1.Value.ToString())
                                    {
                                        bMatched = true;
                                    }
                                    // The decimal fallback runs only when both string tests failed
                                    // and both sides report a numeric data type. For example,
                                    // "1.50" against "1.5" fails as strings but parses to equal
                                    // decimals, so the pair matches.
                                    if (!bMatched && v0.IsNumericDataType && v1.IsNumericDataType)
                                    {
                                        try
                                        {
                                            decimal dValue0 = 0;
                                            decimal dValue1 = 0;
                                            // If either value fails to parse, the pair stays
                                            // unmatched. TryParse uses the current culture's
                                            // number format.
                                            if (decimal.TryParse(v0.Value.ToString(), out dValue0) &&
                                               decimal.TryParse(v1.Value.ToString(), out dValue1))
                                            {
                                                if (dValue0 == dValue1)
                                                    bMatched = true;
                                            }
                                        }
                                        catch
                                        {
                                            throw;
                                        }
                                    }
                                }
                                else
                                {
                                    // Sensitive values are never compared. The pair matches only
                                    // if this option is set; otherwise it stays unmatched.
                                    if (opt.IgnoreSensitiveValuesDoNotMatch)
                                    {
                                        bMatched = true;
                                    }
                                }

                            }

                            // As in the other methods, the inner loop keeps going after a match.
                            // Each same-key variable on the second side is marked.
                            if (bMatched)
                            {
                                // We've got a match
                                v0.Comparison.Matched = true;
                                v1.Comparison.Matched = true;
                                bMatched = false; // reset for next round
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                method = "compareEnvironmentVariables";
                sourceClass = "CBCatalogCompare";

                msg = $"{sourceClass}.{method}\nError Message: {e.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level,
                       eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "compareEnvironmentVariables";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;

            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Pairs projects of two matched folders by name and marks both sides of each pair. For
        /// every pair it then compares packages, parameters, references and, unless connections are
        /// ignored, connections.
        /// </summary>
        private void compareProjects(CBFolder folder0, CBFolder folder1)
        {
            method = "compareProjects";

            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // A null list on either side skips the whole comparison. An empty one just runs
                // zero iterations.
                if (folder0.Projects != null && folder1.Projects != null)
                {
                    bool bMatched = false;
                    foreach (CBProject project0 in folder0.Projects.OrderBy(p => p.Name))
                    {
                        bMatched = false;
                        foreach (CBProject project1 in folder1.Projects.OrderBy(p => p.Name))
                        {
                            // The name alone decides a project match; the child comparisons below
                            // do not affect the projects' own flags.
                            if (project0.Name == project1.Name)
                                bMatched = true;
                            if (bMatched)
                            {
                                // We've got a match
                                project0.Comparison.Matched = true;
                                project1.Comparison.Matched = true;
                                bMatched = false; // reset for next round

                                // The child comparisons run in a fixed order for every same-name
                                // pair. Each overwrites the shared method field, which is why the
                                // field is restored before the Completed entry.
                                comparePackages(project0, project1);

                                compareProjectParameters(project0, project1);
                                compareProjectReferences(project0, project1);
                                // With IgnoreConnections set, connections and their parameters are
                                // never visited, so their Matched flags keep whatever values they
                                // had.
                                if (!opt.IgnoreConnections)
                                    compareProjectConnections(project0, project1);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                method = "compareProjects";
                sourceClass = "CBCatalogCompare";

                msg = $"{sourceClass}.{method}\nError Message: {e.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level,
                       eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // Restored because the four child comparisons each set method to their own name.
            method = "compareProjects";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;

            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Marks project parameters that share a name and whose values agree under the options. It
        /// tries Value equality first, then lowercase ParameterValue strings, then decimal parsing.
        /// ValueState and Sensitive must also be equal on both sides.
        /// </summary>
        private void compareProjectParameters(CBProject project0, CBProject project1)
        {
            method = "compareProjectParameters";

            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // A null list on either side skips everything. Empty lists just loop zero times.
                if (project0.Parameters != null && project1.Parameters != null)
                {
                    bool bMatched = false;
                    foreach (CBParameter param0 in project0.Parameters.OrderBy(p => p.Name))
                    {
                        bMatched = false;
                        foreach (CBParameter param1 in project1.Parameters.OrderBy(p => p.Name))
                        {
                            if (param0.Name == param1.Name)
                            {
                                // Setting bMatched here does not end the checks below. A same-name
                                // pair that differs in ValueState or Sensitive still matches
                                // through this flag, but a sensitive pair is set back to false at
                                // the else branch further down unless
                                // IgnoreSensitiveValuesDoNotMatch is set.
                                if (opt.IgnoreProjectParameters)
                                {
                                    bMatched = true;
                                }
                                // Value tests are reached only when ValueState and Sensitive are
                                // equal on both sides.
                                if (param0.ValueState == param1.ValueState && param0.Sensitive == param1.Sensitive)
                                {
                                    if (!param0.Sensitive)
                                    {
                                        // Equals is called on param0.Value, so a null Value on the
                                        // first side throws and is reported by the outer catch.
                                        if (param0.Value.Equals(param1.Value))
                                            bMatched = true;
                                        else
                                        {
                                            // The case-insensitive retry compares ParameterValue
                                            // rather than Value, lowercased with the current
                                            // culture. It is only tried when the option is set.
                                            if (opt.IgnoreCaseSensitivityForValues && param0.ParameterValue.ToString().ToLower().Equals(param1.ParameterValue.ToString().ToLower()))
                                            {
                                                bMatched = true;
                                            }
                                            // As with environment variables, numeric parameters
                                            // whose text differs but parses to the same decimal
                                            // match. For example, "10" and "10.00" are equal as
                                            // decimals.
                                            if (!bMatched && param0.IsNumericDataType && param1.IsNumericDataType)
                                            {
                                                try
                                                {
                                                    decimal dValue0 = 0;
                                                    decimal dValue1 = 0;
                                                    if (decimal.TryParse(param0.ParameterValue.ToString(), out dValue0) &&
                                                      decimal.TryParse(param1.ParameterValue.ToString(), out dValue1))
                                                    {
                                                        if (dValue0.Equals(dValue1))
                                                            bMatched = true;
                                                    }
                                                }
                                                catch
                                                {
                                                    throw;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A sensitive pair matches only under this option. The
                                        // else branch clears bMatched outright, which also undoes
                                        // a match set by IgnoreProjectParameters above.
                                        if (opt.IgnoreSensitiveValuesDoNotMatch)
                                        {
                                            bMatched = true;
                                        }
                                        else
                                        {
                                            bMatched = false;
                                        }
                                    }
                                }

                            }
                            // Marks are only ever set to true here. A same-name pair that fails
                            // leaves any earlier true in place.
                            if (bMatched)
                            {
                                // We've got a match
                                param0.Comparison.Matched = true;
                                param1.Comparison.Matched = true;
                                bMatched = false; // reset for next round
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                method = "compareProjectParameters";
                sourceClass = "CBCatalogCompare";

                msg = $"{sourceClass}.{method}\nError Message: {e.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level,
                       eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            method = "compareProjectParameters";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;

            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Marks references of two matched projects that share a name, then marks their reference
        /// mappings by name alone. The lists are walked in stored order, not sorted.
        /// </summary>
        private void compareProjectReferences(CBProject project0, CBProject project1)
        {
            method = "compareProjectReferences";

            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {

                // Null lists on either side skip the whole comparison.
                if (project0.References != null && project1.References != null)
                {
                    bool bMatched = false;
                    // bMapMatched tracks a single mapping pair in the innermost loop,
                    // independently of bMatched.
                    bool bMapMatched = false;
                    // Iterate over the references
                    foreach (CBReference ref0 in project0.References)
                    {
                        // Cleared for each outer reference, so that a result never carries over
                        // from the previous ref0.
                        bMatched = false;
                        // Now, compare this reference with each reference in project 1
                        foreach (CBReference ref1 in project1.References)
                        {
                            if (ref0.Name == ref1.Name)
                                bMatched = true;
                            if (bMatched)
                            {
                                // The flag is cleared before the mapping check. A same-name pair
                                // without mappings therefore still cannot mark the next ref1.
                                bMatched = false; // reset for next round
                                // A same-name reference pair is marked only when both sides have a
                                // non-null mapping list. If either list is null, neither reference
                                // gets a mark.
                                if (ref0.ReferenceMappings != null && ref1.ReferenceMappings != null)
                                {
                                    // We've got a match
                                    ref0.Comparison.Matched = true;
                                    ref1.Comparison.Matched = true;
                                    // Iterate over the reference mappings
                                    foreach (CBReferenceMapping rm0 in ref0.ReferenceMappings)
                                    {
                                        // Cleared per rm0. Mappings match on name alone, and every
                                        // same-name mapping on the other side is marked.
                                        bMapMatched = false;
                                        foreach (CBReferenceMapping rm1 in ref1.ReferenceMappings)
                                        {
                                            if (rm0.Name == rm1.Name)
                                                bMapMatched = true;
                                            if (bMapMatched)
                                            {
                                                rm0.Comparison.Matched = true;
                                                rm1.Comparison.Matched = true;
                                                bMapMatched = false; // reset for next round
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                method = "compareProjectReferences";
                sourceClass = "CBCatalogCompare";

                msg = $"{sourceClass}.{method}\nError Message: {e.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level,
                       eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // Restored for the Completed entry, keeping to the same pattern as the other methods.
            method = "compareProjectReferences";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;

            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Marks connections of two matched projects that share a name and sets their
        /// ContainerMatched flags to true. It then compares each pair's parameters and references.
        /// </summary>
        private void compareProjectConnections(CBProject project0, CBProject project1)
        {
            method = "compareProjectConnections";

            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // Null lists on either side skip everything. The lists are walked in stored order.
                if (project0.Connections != null && project1.Connections != null)
                {
                    bool bMatched = false;
                    // Iterate over the connections
                    foreach (CBConnection con0 in project0.Connections)
                    {
                        bMatched = false;
                        // Now, compare this connection with each connection in project 1
                        foreach (CBConnection con1 in project1.Connections)
                        {
                            // The name alone decides a connection match.
                            if (con0.Name == con1.Name)
                                bMatched = true;
                            if (bMatched)
                            {
                                // We've got a match
                                con0.Comparison.Matched = true;
                                con1.Comparison.Matched = true;
                                bMatched = false; // reset for next round
                                // It's done specifically because the connections match, the containers should too.
                                con0.Comparison.ContainerMatched = true;
                                con1.Comparison.ContainerMatched = true;
                                //
                                // Now compare the connection parameters
                                //
                                compareConnectionParameters(con0, con1);
                                //
                                // Now compare the connection's references
                                //
                                compareConnectionReferences(con0, con1);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                method = "compareProjectConnections";
                sourceClass = "CBCatalogCompare";

                msg = $"{sourceClass}.{method}\nError Message: {e.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level,
                       eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // Restored because the two nested comparisons overwrote the shared method field.
            method = "compareProjectConnections";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;

            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Marks connection parameters that share a name and agree in ValueState, Sensitive and
        /// value. Along the way it compares value-everywhere references and keeps each connection's
        /// ContainerMatched flag. Unlike the other compare methods, a same-name pair that fails is
        /// actively set to unmatched.
        /// </summary>
        private void compareConnectionParameters(CBConnection connection0, CBConnection connection1)
        {
            method = "compareConnectionParameters";

            msg = "Starting";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;
            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // Null lists on either side skip the comparison, leaving ContainerMatched as
                // compareProjectConnections set it.
                if (connection0.Parameters != null && connection1.Parameters != null)
                {
                    bool bMatched = false;
                    foreach (CBParameter param0 in connection0.Parameters.OrderBy(p => p.Name))
                    {
                        bMatched = false;
                        foreach (CBParameter param1 in connection1.Parameters.OrderBy(p => p.Name))
                        {
                            // Every branch below this name test ends in one of the two marking
                            // blocks. Each same-name pair therefore writes the flags, either true
                            // or false.
                            if (param0.Name == param1.Name)
                            {
                                // When ValueState or Sensitive differ, bMatched stays false, so
                                // the pair is unmatched unless IgnoreConnections is set.
                                if (param0.ValueState == param1.ValueState && param0.Sensitive == param1.Sensitive)
                                {
                                    if (!param0.Sensitive)
                                    {
                                        // Equals is called on param0.ParameterValue, so a null on
                                        // the first side throws and is reported by the outer
                                        // catch.
                                        if (param0.ParameterValue.Equals(param1.ParameterValue))
                                        {
                                            bMatched = true;

                                            //
                                            // When the parameters carry value-everywhere references, compare
                                            // the values those references stand for as well.
                                            //
                                            if (param0.ValuesEverywhereReferences != null && param1.ValuesEverywhereReferences != null)
                                            {
                                                // The second side's references are cleared once,
                                                // before the search. A v1 matched by an earlier v0
                                                // is then not reset when a later v0 runs.
                                                foreach (CBValueEverywhereReference v1 in param1.ValuesEverywhereReferences)
                                                {
                                                    v1.Comparison.Matched = false;
                                                    if (v1.ValuesEverywhereReferenceValue != null)
                                                        v1.ValuesEverywhereReferenceValue.Comparison.Matched = false;
                                                }
                                                // Each v0 and its value are cleared before
                                                // searching, so a true left from an earlier run does
                                                // not survive unless a match is found now.
                                                foreach (CBValueEverywhereReference v0 in param0.ValuesEverywhereReferences.OrderBy(v => v.Name))
                                                {
                                                    v0.Comparison.Matched = false;
                                                    if (v0.ValuesEverywhereReferenceValue != null)
                                                        v0.ValuesEverywhereReferenceValue.Comparison.Matched = false;
                                                    foreach (CBValueEverywhereReference v1 in param1.ValuesEverywhereReferences.OrderBy(v => v.Name))
                                                    {
                                                        // We really only need to compare the values of the value-everywhere
                                                        if (v0.Name == v1.Name && v0.ValuesEverywhereReferenceValue != null && v1.ValuesEverywhereReferenceValue != null)
                                                        {
                                                            // Only the ValueString of the referenced values is
                                                            // compared. The first same-name v1 with equal text
                                                            // is marked, and the search for this v0 stops; a
                                                            // name match with different text leaves both
                                                            // references false. The parameter itself stays
                                                            // matched whatever this loop finds.
                                                            if (v0.ValuesEverywhereReferenceValue.ValueString == v1.ValuesEverywhereReferenceValue.ValueString)
                                                            {
                                                                v0.ValuesEverywhereReferenceValue.Comparison.Matched = true;
                                                                v1.ValuesEverywhereReferenceValue.Comparison.Matched = true;
                                                                v0.Comparison.Matched = true;
                                                                v1.Comparison.Matched = true;
                                                                break; // we've matched it, so don't worry about the other params
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // When the lowercase strings agree, the result is
                                            // whatever compareEnvironmentVariableValues returns
                                            // for the two parameters, not simply true.
                                            if (opt.IgnoreCaseSensitivityForValues && param0.ParameterValue.ToString().ToLower().Equals(param1.ParameterValue.ToString().ToLower()))
                                            {
                                                bMatched = compareEnvironmentVariableValues(param0, param1);
                                            }
                                            // The decimal fallback is tried only if the
                                            // case-insensitive path did not produce a match and
                                            // both sides are numeric. Equal decimals, such as "5"
                                            // and "5.0", still defer to
                                            // compareEnvironmentVariableValues for the final
                                            // result.
                                            if (!bMatched && param0.IsNumericDataType && param1.IsNumericDataType)
                                            {
                                                try
                                                {
                                                    decimal dValue0 = 0;
                                                    decimal dValue1 = 0;
                                                    if (decimal.TryParse(param0.ParameterValue.ToString(), out dValue0) &&
                                                      decimal.TryParse(param1.ParameterValue.ToString(), out dValue1))
                                                    {
                                                        if (dValue0.Equals(dValue1))
                                                            bMatched = compareEnvironmentVariableValues(param0, param1); ;
                                                    }
                                                }
                                                catch
                                                {
                                                    throw;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A sensitive pair matches only under this option;
                                        // otherwise bMatched is false, and the pair goes to the
                                        // unmatched branch below.
                                        if (opt.IgnoreSensitiveValuesDoNotMatch)
                                        {
                                            bMatched = true;
                                        }
                                        else
                                        {
                                            bMatched = false;
                                        }
                                    }
                                }
                                // IgnoreConnections forces every same-name pair into the matched
                                // branch, whatever the value tests found.
                                if (bMatched || opt.IgnoreConnections)
                                {
                                    // We've got a match
                                    param0.Comparison.Matched = true;
                                    param1.Comparison.Matched = true;
                                    bMatched = false; // reset for next round
                                    // Each flag is assigned to itself, so a matching parameter
                                    // leaves its connection's ContainerMatched as it already was
                                    // and cannot restore a flag that an earlier failure cleared.
                                    param0.Connection.Comparison.ContainerMatched = param0.Connection.Comparison.ContainerMatched;
                                    param1.Connection.Comparison.ContainerMatched = param1.Connection.Comparison.ContainerMatched;
                                }
                                else
                                {
                                    // Because the failing case writes false, duplicate names make
                                    // the last same-name pair visited decide the final flags of
                                    // param0.
                                    param0.Comparison.Matched = false;
                                    param1.Comparison.Matched = false;
                                    bMatched = false;
                                    // The conditional yields false either way. One failing
                                    // parameter clears its connection's ContainerMatched, and
                                    // later matches leave it cleared, because the matched branch
                                    // only keeps the current value.
                                    param0.Connection.Comparison.ContainerMatched = param0.Connection.Comparison.ContainerMatched == true ? false : false;
                                    param1.Connection.Comparison.ContainerMatched = param1.Connection.Comparison.ContainerMatched == true ? false : false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                method = "compareConnectionParameters";
                sourceClass = "CBCatalogCompare";

                msg = $"{sourceClass}.{method}\nError Message: {e.Message}";
                level = KLogMessage.LevelType.Error;
                eventtype = KLogMessage.EventType.Exception;
                klm = new KLogMessage(sourceClass, method, msg, level,
                       eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }
            // Restored for the Completed entry, as in every other compare method here.
            method = "compareConnectionParameters";
            msg = "Completed.";
            eventtype = KLogMessage.EventType.Enter;
            level = KLogMessage.LevelType.Information;

            if (opt.LogDepth >= KLogMessage.LogDepth.Medium)
            {
                klm = new KLogMessage(sourceClass, method, msg, level,
                        eventtype, KLogMessage.LogDepth.Essential);
                klog.writeOneLog(klm, "http://telemetry.example/tables/CatalogCompareTelemetry");
            }

        }
        #endregion Methods
    }
}
