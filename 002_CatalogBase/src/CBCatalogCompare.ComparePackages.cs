/*
 * Walks two project trees side by side and pairs packages, parameters, references, reference
 * mappings and connections by equal Name. It sets Comparison.Matched on both members of each pair
 * whose content agrees, or whose difference an opt flag says to ignore. comparePackages fans out
 * to the per-package methods, and comparePackageConnections in turn calls
 * compareConnectionParameters and compareConnectionReferences. markContainsMismatch then reads
 * those Matched flags to mark containers holding unmatched items, so it belongs after the compare
 * pass. Every method writes the shared logging members method, msg, level, eventtype and klm, and
 * turns a failure into a logged, rethrown Exception.
 */
using System;
using System.Linq;

namespace CatalogBase
{
    internal partial class CBCatalogCompare
    {
        #region Compare Methods

        /// <summary>
        /// Pairs the references of two connections by Name and, inside each pair, their reference
        /// mappings by Name, marking both members of each pair as matched. Every reference is tried
        /// against every reference on the other side, so repeated names pair many-to-many. Nothing
        /// is set back to false, so an item with no partner keeps whatever Matched value it already
        /// held. Unlike comparePackageReferences, a reference pair is marked before its mapping
        /// lists are checked for null.
        /// </summary>
        private void compareConnectionReferences(CBConnection connection0, CBConnection connection1)
        {
            // method, msg, eventtype and level are shared members, not locals, so each method
            // fills them in again before logging. Any nested call overwrites them.
            method = "compareConnectionReferences";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            // Starting and Completed records are written only when opt.LogDepth is Normal or
            // deeper. The error record in the catch block is written at any depth.
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // If either side has no reference list, nothing is compared and every flag stays
                // as it was.
                if (connection0.References != null && connection1.References != null)
                {
                    bool match = false;
                    bool mappingsmatch = false;
                    foreach (CBReference reference in connection0.References)
                    {
                        match = false;
                        foreach (CBReference reference1 in connection1.References)
                        {
                            if (reference.Name == reference1.Name)
                            {
                                match = true;
                            }
                            // match only carries the name test above into this block. It is
                            // cleared at once so the next reference1 starts from false, which
                            // makes the test apply to one pair at a time.
                            if (match == true)
                            {
                                reference.Comparison.Matched = true;
                                reference1.Comparison.Matched = true;
                                match = false;
                                // Mappings are paired only when both references carry a list. A
                                // null list on either side leaves the references marked but their
                                // mappings untouched.
                                if (reference.ReferenceMappings != null && reference1.ReferenceMappings != null)
                                {
                                    foreach (CBReferenceMapping rm in reference.ReferenceMappings)
                                    {
                                        mappingsmatch = false;
                                        foreach (CBReferenceMapping rm1 in reference1.ReferenceMappings)
                                        {
                                            if (rm.Name == rm1.Name)
                                            {
                                                mappingsmatch = true;
                                            }
                                            // Mapping pairs are judged by name alone; the contents
                                            // of the two mappings are not compared here.
                                            if (mappingsmatch == true)
                                            {
                                                rm.Comparison.Matched = true;
                                                rm1.Comparison.Matched = true;
                                                mappingsmatch = false;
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
                // sourceClass and method are set again because other calls may have changed them,
                // and sourceClass keeps this value for later logs. msg becomes class and method, a
                // newline, then "Error Message: " and the inner exception's text.
                method = "compareConnectionReferences";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                // Only the message text goes into the new exception, so each caller's catch wraps
                // it again. A failure here that surfaces through comparePackageConnections and
                // comparePackages ends with three "Error Message:" layers and is logged once at
                // each of the three levels.
                throw new Exception(msg);
            }

            method = "compareConnectionReferences";
            msg = "Completed.";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Decides whether two connection parameters hold the same value and returns the result; it
        /// sets no flags. When both connections have reference lists and the first parameter is
        /// Referenced, it compares environment-variable values of same-named mappings under
        /// same-named references. When either list is null, it compares the parameters' own values.
        /// A numeric fallback then gives a failed result a second chance.
        /// </summary>
        private bool compareEnvironmentVariableValues(CBParameter connectionparameter0, CBParameter connectionparameter1)
        {
            method = "compareEnvironmentVariableValues";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

            // Starts false, so a path that finds nothing returns false. For example, both
            // reference lists present but the first parameter not Referenced goes straight to the
            // numeric fallback.
            bool match = false;
            try
            {
                // Connection is dereferenced on both parameters without a null test, so both must
                // belong to a connection. The else branch further down belongs to this test, not
                // to the ValueState test.
                if (connectionparameter0.Connection.References != null && connectionparameter1.Connection.References != null)
                {
                    if (connectionparameter0.ValueState == CBParameter.ParameterValueState.Referenced)
                    {
                        // Each qualifying pair overwrites match rather than combining with it, and
                        // the sensitive branch can set it back to false. So the Name ordering
                        // decides which pair's outcome is returned when several qualify.
                        foreach (CBReference reference in connectionparameter0.Connection.References.OrderBy(r => r.Name))
                        {
                            foreach (CBReference reference1 in connectionparameter1.Connection.References.OrderBy(r => r.Name))
                            {
                                if (reference.Name == reference1.Name && reference.ReferenceMappings != null && reference1.ReferenceMappings != null)
                                {
                                    foreach (CBReferenceMapping rm in reference.ReferenceMappings.OrderBy(m => m.Name))
                                    {
                                        foreach (CBReferenceMapping rm1 in reference1.ReferenceMappings.OrderBy(m => m.Name))
                                        {
                                            // Both mapping names and the two parameters' Sensitive
                                            // flags must agree. The branch below then follows only
                                            // the first mapping's EnvironmentVariable.Sensitive.
                                            if (rm.Name == rm1.Name && connectionparameter0.Sensitive == connectionparameter1.Sensitive)
                                            {
                                                // Sensitive values are not compared. The result is
                                                // taken straight from
                                                // opt.IgnoreSensitiveValuesDoNotMatch: true treats
                                                // them as equal, false as different.
                                                if (rm.EnvironmentVariable.Sensitive)
                                                {
                                                    if (opt.IgnoreSensitiveValuesDoNotMatch)
                                                    {
                                                        match = true;
                                                    }
                                                    else
                                                    {
                                                        match = false;
                                                    }
                                                }
                                                else
                                                {
                                                    // Equals is called on the first value, so a null
                                                    // Value there throws and reaches the catch. A
                                                    // mismatch leaves match unchanged instead of setting
                                                    // it false.
                                                    if (rm.EnvironmentVariable.Value.Equals(rm1.EnvironmentVariable.Value))
                                                    {
                                                        match = true;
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
                else
                {
                    // Without reference lists the parameters are compared directly, but only when
                    // their Sensitive flags agree; differing flags leave match false.
                    if (connectionparameter0.Sensitive == connectionparameter1.Sensitive)
                    {
                        if (connectionparameter0.Sensitive == true)
                        {
                            // For sensitive parameters the SensitiveDefaultValue members are
                            // compared, with two nulls counting as a match. For example, null
                            // against null gives true, while null against any value gives false.
                            if (connectionparameter0.SensitiveDefaultValue == null && connectionparameter1.SensitiveDefaultValue == null)
                            {
                                match = true;
                            }
                            else if (object.Equals(connectionparameter0.SensitiveDefaultValue, connectionparameter1.SensitiveDefaultValue))
                            {
                                match = true;
                            }
                        }
                        else if (connectionparameter0.ParameterValue.Equals(connectionparameter1.ParameterValue))
                        {
                            match = true;
                        }
                    }
                }

                // The fallback runs only after a failed test, so it can turn false into true but
                // never the reverse.
                if (match == false)
                {
                    // Both parameters must report a numeric data type; otherwise the false result
                    // stands.
                    if (connectionparameter0.IsNumericDataType && connectionparameter1.IsNumericDataType)
                    {
                        try
                        {
                            // Only the first parameter's Sensitive flag is checked here. A
                            // sensitive value again follows opt.IgnoreSensitiveValuesDoNotMatch
                            // instead of being parsed.
                            if (connectionparameter0.Sensitive == true)
                            {
                                if (opt.IgnoreSensitiveValuesDoNotMatch)
                                {
                                    match = true;
                                }
                                else
                                {
                                    match = false;
                                }
                            }
                            else
                            {
                                decimal decnum0;
                                // Both values are rendered as text and parsed as decimal in the
                                // current culture, so formatting differences vanish. "10" and
                                // "10.00" parse to 10 and 10.00, which decimal Equals treats as
                                // the same number. If either parse fails, the result stays false.
                                if (decimal.TryParse(connectionparameter0.ParameterValue.ToString(), out decnum0))
                                {
                                    decimal decnum1;
                                    if (decimal.TryParse(connectionparameter1.ParameterValue.ToString(), out decnum1))
                                    {
                                        if (decnum0.Equals(decnum1))
                                        {
                                            match = true;
                                        }
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Rethrows unchanged, leaving logging and wrapping to the outer catch.
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "compareEnvironmentVariableValues";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "compareEnvironmentVariableValues";
            msg = "Completed.";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

            // Reached only when nothing threw; the caller gets the last value written to match.
            return match;
        }

        /// <summary>
        /// Pairs the packages of two projects by Name. For each pair it marks both as matched and
        /// runs the property, parameter, reference and version comparisons, then the connection
        /// comparison unless opt.IgnoreConnections is set. Every package is tested against every
        /// package on the other side, so the Name ordering only fixes the visiting order. A package
        /// with no partner is never touched and keeps its earlier Matched value.
        /// </summary>
        private void comparePackages(CBProject project0, CBProject project1)
        {
            method = "comparePackages";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                // If either project has no package list, nothing is compared and no package is
                // marked.
                if (project0.Packages != null && project1.Packages != null)
                {
                    bool match = false;
                    // OrderBy yields a sorted sequence for this loop only; the Packages
                    // collections keep their own order.
                    foreach (CBPackage package0 in project0.Packages.OrderBy(p => p.Name))
                    {
                        match = false;
                        foreach (CBPackage package1 in project1.Packages.OrderBy(p => p.Name))
                        {
                            if (package0.Name == package1.Name)
                            {
                                match = true;
                            }

                            // Both packages are marked matched on name alone, before any content
                            // is compared. The calls below record differences on the packages'
                            // child items, not on the packages themselves.
                            if (match == true)
                            {
                                package0.Comparison.Matched = true;
                                package1.Comparison.Matched = true;
                                match = false;
                                // These calls run in this fixed order and each writes the shared
                                // logging members. A throw from any of them skips the rest for
                                // this pair and for all remaining packages.
                                comparePackageProperties(package0, package1);
                                comparePackageParameters(package0, package1);
                                comparePackageReferences(package0, package1);
                                comparePackageVersion(package0, package1);

                                // With opt.IgnoreConnections set, a paired package's connections
                                // and everything beneath them keep their earlier flags.
                                if (opt.IgnoreConnections == false)
                                {
                                    comparePackageConnections(package0, package1);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "comparePackages";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            // method and msg are set again because the nested calls overwrote these shared
            // members. Without this, the completion record would carry the name of the last method
            // called.
            method = "comparePackages";
            msg = "Completed.";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Compares entries 0 to 7 of the two PackageProperties lists position by position, so the
        /// result is meaningful only when both lists keep the same order. A list with fewer than
        /// eight entries makes the indexer throw, which the catch logs and rethrows. Equal Value
        /// strings, or any difference while opt.IgnorePackageProperties is set, mark both entries
        /// as matched. A difference without that option leaves the flags as they were, because this
        /// method never writes false.
        /// </summary>
        private void comparePackageProperties(CBPackage package0, CBPackage package1)
        {
            method = "comparePackageProperties";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                string CreationNameValue0 = package0.PackageProperties[0].Value;
                string CreationNameValue1 = package1.PackageProperties[0].Value;
                bool match = false;
                // String == compares by value with ordinal case, so "abc" and "ABC" differ, while
                // two null values count as equal.
                if (CreationNameValue0 == CreationNameValue1)
                {
                    match = true;
                }
                else
                {
                    // With opt.IgnorePackageProperties set, every position comes out matched
                    // whatever the values are.
                    if (opt.IgnorePackageProperties == true)
                    {
                        match = true;
                    }
                }
                if (match == true)
                {
                    package0.PackageProperties[0].Comparison.Matched = true;
                    package1.PackageProperties[0].Comparison.Matched = true;
                    match = false;
                }

                // Same test for index 1. The pattern repeats unchanged through index 7, each
                // position with its own local flag.
                string CreatorComputerNameValue0 = package0.PackageProperties[1].Value;
                string CreatorComputerNameValue1 = package1.PackageProperties[1].Value;
                bool match1 = false;
                if (CreatorComputerNameValue0 == CreatorComputerNameValue1)
                {
                    match1 = true;
                }
                else
                {
                    if (opt.IgnorePackageProperties == true)
                    {
                        match1 = true;
                    }
                }
                if (match1 == true)
                {
                    package0.PackageProperties[1].Comparison.Matched = true;
                    package1.PackageProperties[1].Comparison.Matched = true;
                    match1 = false;
                }

                string CreatorNameValue0 = package0.PackageProperties[2].Value;
                string CreatorNameValue1 = package1.PackageProperties[2].Value;
                bool match2 = false;
                if (CreatorNameValue0 == CreatorNameValue1)
                {
                    match2 = true;
                }
                else
                {
                    if (opt.IgnorePackageProperties == true)
                    {
                        match2 = true;
                    }
                }
                if (match2 == true)
                {
                    package0.PackageProperties[2].Comparison.Matched = true;
                    package1.PackageProperties[2].Comparison.Matched = true;
                    match2 = false;
                }

                string DescriptionValue0 = package0.PackageProperties[3].Value;
                string DescriptionValue1 = package1.PackageProperties[3].Value;
                bool match3 = false;
                if (DescriptionValue0 == DescriptionValue1)
                {
                    match3 = true;
                }
                else
                {
                    if (opt.IgnorePackageProperties == true)
                    {
                        match3 = true;
                    }
                }
                if (match3 == true)
                {
                    package0.PackageProperties[3].Comparison.Matched = true;
                    package1.PackageProperties[3].Comparison.Matched = true;
                    match3 = false;
                }

                string ExecutableTypeValue0 = package0.PackageProperties[4].Value;
                string ExecutableTypeValue1 = package1.PackageProperties[4].Value;
                bool match4 = false;
                if (ExecutableTypeValue0 == ExecutableTypeValue1)
                {
                    match4 = true;
                }
                else
                {
                    if (opt.IgnorePackageProperties == true)
                    {
                        match4 = true;
                    }
                }
                if (match4 == true)
                {
                    package0.PackageProperties[4].Comparison.Matched = true;
                    package1.PackageProperties[4].Comparison.Matched = true;
                    match4 = false;
                }

                string FormatVersionValue0 = package0.PackageProperties[5].Value;
                string FormatVersionValue1 = package1.PackageProperties[5].Value;
                bool match5 = false;
                if (FormatVersionValue0 == FormatVersionValue1)
                {
                    match5 = true;
                }
                else
                {
                    if (opt.IgnorePackageProperties == true)
                    {
                        match5 = true;
                    }
                }
                if (match5 == true)
                {
                    package0.PackageProperties[5].Comparison.Matched = true;
                    package1.PackageProperties[5].Comparison.Matched = true;
                    match5 = false;
                }

                string LocaleIDValue0 = package0.PackageProperties[6].Value;
                string LocaleIDValue1 = package1.PackageProperties[6].Value;
                bool match6 = false;
                if (LocaleIDValue0 == LocaleIDValue1)
                {
                    match6 = true;
                }
                else
                {
                    if (opt.IgnorePackageProperties == true)
                    {
                        match6 = true;
                    }
                }
                if (match6 == true)
                {
                    package0.PackageProperties[6].Comparison.Matched = true;
                    package1.PackageProperties[6].Comparison.Matched = true;
                    match6 = false;
                }

                // Index 7 is the last one compared; entries from index 8 on are neither read nor
                // marked.
                string RetainSameConnectionsValue0 = package0.PackageProperties[7].Value;
                string RetainSameConnectionsValue1 = package1.PackageProperties[7].Value;
                bool match7 = false;
                if (RetainSameConnectionsValue0 == RetainSameConnectionsValue1)
                {
                    match7 = true;
                }
                else
                {
                    if (opt.IgnorePackageProperties == true)
                    {
                        match7 = true;
                    }
                }
                if (match7 == true)
                {
                    package0.PackageProperties[7].Comparison.Matched = true;
                    package1.PackageProperties[7].Comparison.Matched = true;
                    match7 = false;
                }
            }
            catch (Exception ex)
            {
                method = "comparePackageProperties";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message ;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                // A PackageProperties list shorter than eight entries, or a null list, ends up
                // here and is logged and wrapped like any other failure.
                throw new Exception(msg);
            }

            method = "comparePackageProperties";
            msg = "Completed.";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Compares the Version objects of two packages in three separate tests: major, minor and
        /// build together, then VersionGUID, then VersionComments. Each test writes both true and
        /// false, so after a run the flags reflect that run. opt.IgnorePackageVersion forces all
        /// three tests to true, while opt.IgnorePackageProperties forces only the GUID and comments
        /// tests.
        /// </summary>
        private void comparePackageVersion(CBPackage package0, CBPackage package1)
        {
            method = "comparePackageVersion";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                bool match = false;
                // Major, minor and build must all agree. For example, 1.2.3 against 1.2.4 fails
                // unless opt.IgnorePackageVersion is set.
                if (package0.Version.VersionMajor == package1.Version.VersionMajor &&
                    package0.Version.VersionMinor == package1.Version.VersionMinor &&
                    package0.Version.VersionBuild == package1.Version.VersionBuild)
                {
                    match = true;
                }
                else
                {
                    if (opt.IgnorePackageVersion == true)
                    {
                        match = true;
                    }
                }
                if (match == true)
                {
                    package0.Version.Comparison.Matched = true;
                    package1.Version.Comparison.Matched = true;
                }
                else
                {
                    // Writing false as well as true means a second run on the same objects
                    // replaces an earlier result instead of keeping an old true.
                    package0.Version.Comparison.Matched = false;
                    package1.Version.Comparison.Matched = false;
                }

                bool match1 = false;
                if (package0.Version.VersionGUID == package1.Version.VersionGUID)
                {
                    match1 = true;
                }
                else
                {
                    // The GUID test is ignored under either option. So with only
                    // opt.IgnorePackageProperties set, a differing major version is still reported
                    // but a differing GUID is not.
                    if (opt.IgnorePackageVersion == true || opt.IgnorePackageProperties == true)
                    {
                        match1 = true;
                    }
                }
                if (match1 == true)
                {
                    package0.Version.VersionGUIDComparison.Matched = true;
                    package1.Version.VersionGUIDComparison.Matched = true;
                }
                else
                {
                    package0.Version.VersionGUIDComparison.Matched = false;
                    package1.Version.VersionGUIDComparison.Matched = false;
                }

                bool match2 = false;
                // Comments follow the same rule as the GUID. For example, "x" against "y" counts
                // as matched when either ignore option is set.
                if (package0.Version.VersionComments == package1.Version.VersionComments)
                {
                    match2 = true;
                }
                else
                {
                    if (opt.IgnorePackageVersion == true || opt.IgnorePackageProperties == true)
                    {
                        match2 = true;
                    }
                }
                if (match2 == true)
                {
                    package0.Version.VersionCommentsComparison.Matched = true;
                    package1.Version.VersionCommentsComparison.Matched = true;
                }
                else
                {
                    package0.Version.VersionCommentsComparison.Matched = false;
                    package1.Version.VersionCommentsComparison.Matched = false;
                }
            }
            catch (Exception ex)
            {
                method = "comparePackageVersion";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "comparePackageVersion";
            msg = "Completed.";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Pairs the parameters of two packages by Name and marks both members of a pair as matched
        /// when their values agree under the enabled options. Value comparison happens only when
        /// DataType, ValueState and Sensitive all agree. Non-sensitive values get up to four
        /// chances: Equals on Value, a lower-case compare of ParameterValue text, the override
        /// option for Literal values, and a decimal compare for numeric types. Sensitive values are
        /// never compared and follow opt.IgnoreSensitiveValuesDoNotMatch.
        /// </summary>
        private void comparePackageParameters(CBPackage package0, CBPackage package1)
        {
            method = "comparePackageParameters";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // If either package has no parameter list, no parameter is marked.
                if (package0.Parameters != null && package1.Parameters != null)
                {
                    bool match = false;
                    foreach (CBParameter parameter0 in package0.Parameters.OrderBy(p => p.Name))
                    {
                        match = false;
                        foreach (CBParameter parameter1 in package1.Parameters.OrderBy(p => p.Name))
                        {
                            if (parameter0.Name == parameter1.Name)
                            {
                                // opt.IgnorePackageParameters only sets the starting value. A name
                                // pair with differing DataType, ValueState or Sensitive still
                                // matches, but a sensitive pair is reset to false below when
                                // opt.IgnoreSensitiveValuesDoNotMatch is off.
                                if (opt.IgnorePackageParameters == true)
                                {
                                    match = true;
                                }
    
                                if (parameter0.DataType == parameter1.DataType &&
                                    parameter0.ValueState == parameter1.ValueState &&
                                    parameter0.Sensitive == parameter1.Sensitive)
                                {
                                    if (parameter0.Sensitive == false)
                                    {
                                        // Value is compared with Equals, which throws when
                                        // parameter0.Value is null; the outer catch then logs and
                                        // rethrows.
                                        if (parameter0.Value.Equals(parameter1.Value))
                                        {
                                            match = true;
                                        }
                                        else
                                        {
                                            // The case-insensitive retry uses ParameterValue
                                            // rather than Value, lower-cased in the current
                                            // culture. For example, "Server1" and "SERVER1" both
                                            // become "server1" and match.
                                            if(opt.IgnoreCaseSensitivityForValues && parameter0.ParameterValue.ToString().ToLower() == parameter1.ParameterValue.ToString().ToLower())
                                            {
                                                match = true;
                                            }
                                            // With opt.IgnoreOverrideValues set, a Literal value
                                            // state counts as a match whatever the two values are.
                                            // ValueState is already known to be equal on both
                                            // sides here.
                                            if(opt.IgnoreOverrideValues && parameter0.ValueState == CBParameter.ParameterValueState.Literal)
                                            {
                                                match = true;
                                            }
                                            // Tried only when nothing above matched. "5" and "5.0"
                                            // compare equal as decimals, while "5" and "five" stay
                                            // unmatched because the second parse fails.
                                            if (!match && parameter0.IsNumericDataType && parameter1.IsNumericDataType)
                                            {
                                                try
                                                {
                                                    decimal decnum0;
                                                    if (decimal.TryParse(parameter0.ParameterValue.ToString(), out decnum0))
                                                    {
                                                        decimal decnum1;
                                                        if (decimal.TryParse(parameter1.ParameterValue.ToString(), out decnum1))
                                                        {
                                                            if (decnum0 == decnum1)
                                                            {
                                                                match = true;
                                                            }
                                                        }
                                                    }
                                                }
                                                catch
                                                {
                                                    // A throw inside, such as from ToString on a null
                                                    // ParameterValue, goes unchanged to the outer catch.
                                                    throw;
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (opt.IgnoreSensitiveValuesDoNotMatch)
                                        {
                                            match = true;
                                        }
                                        else
                                        {
                                            match = false;
                                        }
                                    }
                                }
                            }
                            // match holds the result for this one pair and is cleared so the next
                            // parameter1 starts from false. A false result writes nothing, so a
                            // true set earlier by another pair or run stays in place.
                            if (match == true)
                            {
                                parameter0.Comparison.Matched = true;
                                parameter1.Comparison.Matched = true;
                                match = false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "comparePackageParameters";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "comparePackageParameters";
            msg = "Completed.";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Pairs package references by Name and their reference mappings by Name, in the same
        /// many-to-many way as compareConnectionReferences. Here a reference pair is marked only
        /// when both references carry a mapping list. References without mappings therefore stay as
        /// they were even when their names agree.
        /// </summary>
        private void comparePackageReferences(CBPackage package0, CBPackage package1)
        {
            method = "comparePackageReferences";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }

            try
            {
                if (package0.References != null && package1.References != null)
                {
                    bool match = false;
                    bool mappingsmatch = false;
                    foreach (CBReference reference in package0.References)
                    {
                        match = false;
                        foreach (CBReference reference1 in package1.References)
                        {
                            if (reference.Name == reference1.Name)
                            {
                                match = true;
                            }
                            if (match == true)
                            {
                                // The flag is cleared before the null check, so a null mapping
                                // list does not carry it on to the next reference1 in the loop.
                                match = false;
                                if (reference.ReferenceMappings != null && reference1.ReferenceMappings != null)
                                {
                                    reference.Comparison.Matched = true;
                                    reference1.Comparison.Matched = true;
                                    foreach (CBReferenceMapping rm in reference.ReferenceMappings)
                                    {
                                        mappingsmatch = false;
                                        foreach (CBReferenceMapping rm1 in reference1.ReferenceMappings)
                                        {
                                            if (rm.Name == rm1.Name)
                                            {
                                                mappingsmatch = true;
                                            }
                                            // As in the connection version, mappings are paired on
                                            // name only, and an unpaired mapping keeps its earlier
                                            // flag.
                                            if (mappingsmatch == true)
                                            {
                                                rm.Comparison.Matched = true;
                                                rm1.Comparison.Matched = true;
                                                mappingsmatch = false;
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
                method = "comparePackageReferences";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "comparePackageReferences";
            msg = "Completed.";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// Pairs the connections of two packages by Name. Each pair is marked matched and
        /// container-matched, then its parameters and references are compared by
        /// compareConnectionParameters and compareConnectionReferences. Connections without a
        /// partner are left untouched, and if either list is null nothing is compared. A throw from
        /// the nested calls stops the loop and is wrapped again by this method's catch.
        /// </summary>
        private void comparePackageConnections(CBPackage package0, CBPackage package1)
        {
            method = "comparePackageConnections";
            msg = "Starting";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                if (package0.Connections != null && package1.Connections != null)
                {
                    bool match = false;
                    foreach (CBConnection connection0 in package0.Connections)
                    {
                        match = false;
                        foreach (CBConnection connection1 in package1.Connections)
                        {
                            if (connection0.Name == connection1.Name)
                            {
                                match = true;
                            }
                            if (match == true)
                            {
                                connection0.Comparison.Matched = true;
                                connection1.Comparison.Matched = true;
                                match = false;
                                // ContainerMatched is set together with Matched, so in this path
                                // the two flags agree for every paired connection.
                                connection0.Comparison.ContainerMatched = true;
                                connection1.Comparison.ContainerMatched = true;
                                // Parameters are compared before references; both calls overwrite
                                // the shared logging members.
                                compareConnectionParameters(connection0, connection1);
                                compareConnectionReferences(connection0, connection1);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "comparePackageConnections";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            method = "comparePackageConnections";
            msg = "Completed.";
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        #endregion

        #region Set Object Properties

        /// <summary>
        /// Public entry to the mismatch pass: runs the catalog-property pass, then
        /// markFoldersContainsMismatch, on the same server. It reads the Matched flags left by the
        /// compare methods, so it is meant to run after them.
        /// </summary>
        public void markContainsMismatch(CBServer server)
        {
            method = "markContainsMismatch";
            // server.Name is read here, before any null test on server, so a null server throws
            // outside the try and is neither logged nor wrapped.
            msg = "Starting for " + server.Name;
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // The catalog properties are handled before the folders, and a throw from the
                // first call skips the second.
                markCatalogPropertiesContainsMismatch(server);
                markFoldersContainsMismatch(server);
            }
            catch (Exception ex)
            {
                method = "markContainsMismatch";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            // Only msg is refreshed. method, level and eventtype keep whatever the two calls above
            // last wrote into these shared members.
            msg = "Completed";
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        /// <summary>
        /// For each catalog property whose Comparison.Matched is false, hands the property's
        /// CatalogBaseObject and the server to SetAllParentObjectComparisonContainsMismatch.
        /// Matched properties are skipped. A null CatalogProperties list leaves everything as it
        /// is.
        /// </summary>
        private void markCatalogPropertiesContainsMismatch(CBServer server)
        {
            method = "markCatalogPropertiesContainsMismatch";
            msg = "Starting for " + server.Name;
            eventtype = ALog.KLogMessage.EventType.Information;
            level = ALog.KLogMessage.LevelType.Information;
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
            try
            {
                // server.CBIS and its Catalog are dereferenced without their own null tests; a
                // null there throws and is logged by the catch.
                if (server != null)
                {
                    if (server.CBIS.Catalog.CatalogProperties != null)
                    {
                        foreach (CBCatalogProperty item in server.CBIS.Catalog.CatalogProperties)
                        {
                            if (item.Comparison.Matched == false)
                            {
                                // One call is made per unmatched property, even when several
                                // properties share the same CatalogBaseObject.
                                SetAllParentObjectComparisonContainsMismatch(item.CatalogBaseObject, server);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                method = "markCatalogPropertiesContainsMismatch";
                sourceClass = "CBCatalogCompare";
                msg = sourceClass + "." + method + "\nError Message: " + ex.Message;
                level = ALog.KLogMessage.LevelType.Error;
                eventtype = ALog.KLogMessage.EventType.Error;

                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
                throw new Exception(msg);
            }

            msg = "Completed";
            if (opt.LogDepth >= ALog.KLogMessage.LogDepth.Normal)
            {
                klm = new ALog.KLogMessage(sourceClass, method, msg, level, eventtype);
                klog.writeOneLog(klm, "http://catalog-telemetry.example/tables/CatalogCompareTelemetry");
            }
        }

        #endregion
    }
}
