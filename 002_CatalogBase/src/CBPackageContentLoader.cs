/*
 * Turns an SSIS package document (.dtsx XML) into a CBPackageContent tree that holds items, nested
 * executables, data-flow components and per-node property lists, each with a SHA-256 hash for
 * comparison, and can also fetch a project's .ispac bytes from the catalog database.
 * BuildPackageContent walks the root's fixed containers, and the executable and event-handler
 * builders call each other recursively down the XML nesting. Every item and property goes through
 * fillItem or makeProperty, which set its hash. The depth option sets how many properties each
 * node gets, and credential-bearing attributes are scrubbed for display while their hashes use the
 * raw value. All state is static and read-only apart from the .ispac cache stored on the project
 * object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;

namespace CatalogBase
{
    /// <summary>
    /// Stateless apart from the read-only namespace, regex and whitelist fields, so its methods can
    /// be called in any order. The only exception is LoadIspacBytes, which writes a cache onto the
    /// project object.
    /// </summary>
    public static class CBPackageContentLoader
    {
        /// <summary>
        /// Element and attribute lookups match this namespace URI exactly, so nodes in any other
        /// namespace are never found by the dts-qualified helpers.
        /// </summary>
        static readonly XNamespace Dts     = "www.microsoft.com/SqlServer/Dts";
        /// <summary>
        /// Used only to read Execute SQL task attributes from the SqlTaskData element inside
        /// ObjectData.
        /// </summary>
        static readonly XNamespace SQLTask = "www.microsoft.com/sqlserver/dts/tasks/sqltask";

        /// <summary>
        /// Fetches the .ispac blob for a package's project from [catalog].[projects].
        /// Cached on the project so we only hit the DB once per project.
        /// </summary>
        public static byte[] LoadIspacBytes(string connStr, CBPackage pkg)
        {
            // A package without a project cannot be resolved to a folder and project name for the
            // stored procedure, so it is rejected before any database work.
            if (pkg == null) throw new ArgumentNullException(nameof(pkg));
            if (pkg.Project == null)
                throw new InvalidOperationException("Package has no Project reference.");

            var project = pkg.Project;
            // Cache hit: a non-null ProjectBytes is returned without a query. A cached null is not
            // a hit, so projects whose blob came back as DBNull are queried again on every call.
            if (project.ProjectBytes != null)
                return project.ProjectBytes;

            string folderName  = project.Folder?.Name;
            string projectName = project.Name;
            // Both names are needed as stored-procedure arguments. An empty string is rejected
            // like null so the procedure is never called with a blank key.
            if (string.IsNullOrEmpty(folderName) || string.IsNullOrEmpty(projectName))
                throw new InvalidOperationException("Package's folder/project name is missing.");

            using (var conn = new SqlConnection(connStr))
            using (var cmd  = new SqlCommand("[catalog].[get_project]", conn))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                // Both parameters are declared as NVarChar(128) to match the catalog's name width.
                // A longer name is truncated to that size by the client.
                cmd.Parameters.Add("@folder_name",  SqlDbType.NVarChar, 128).Value = folderName;
                cmd.Parameters.Add("@project_name", SqlDbType.NVarChar, 128).Value = projectName;
                conn.Open();
                using (var rdr = cmd.ExecuteReader())
                {
                    // No row means the project was not found. Null is returned and nothing is
                    // cached, so a later call queries again.
                    if (!rdr.Read()) return null;
                    object val = rdr.GetValue(0);
                    // Only the first column of the first row is read. The cast throws
                    // InvalidCastException if that column is not binary.
                    byte[] bytes = val == DBNull.Value ? null : (byte[])val;
                    project.ProjectBytes = bytes;
                    return bytes;
                }
            }
        }

        public static CBPackageContent BuildPackageContent(XDocument dtsxDoc)
        {
            // Convenience overload: TopProperties yields the curated property whitelist rather
            // than every attribute.
            return BuildPackageContent(dtsxDoc, CBOptions.PackageContentDepthLevel.TopProperties);
        }

        public static CBPackageContent BuildPackageContent(
            XDocument dtsxDoc, CBOptions.PackageContentDepthLevel depth)
        {
            var content = new CBPackageContent();
            // The document is stored even when it has no root, so callers always get a non-null
            // content object with its source attached.
            content.NormalizedDocument = dtsxDoc;
            // With a null document or root, every list on the content keeps its default value from
            // CBPackageContent's constructor.
            if (dtsxDoc?.Root == null) return content;

            XElement pkg = dtsxDoc.Root;

            // Connection managers and log providers share the fixed-shape reader. The category
            // string given here later selects the curated property branch in
            // appendCuratedTopProperties.
            content.ConnectionManagers = buildItemList(pkg.Element(Dts + "ConnectionManagers"), Dts + "ConnectionManager", "ConnectionManager", depth);
            content.LogProviders       = buildItemList(pkg.Element(Dts + "LogProviders"),       Dts + "LogProvider",        "LogProvider",        depth);

            content.Parameters = buildParameterList(pkg.Element(Dts + "PackageParameters"), depth);
            content.Variables  = buildVariableList (pkg.Element(Dts + "Variables"),         depth);

            content.PrecedenceConstraints = buildPrecedenceConstraintList(pkg.Element(Dts + "PrecedenceConstraints"), depth);

            content.EventHandlers = buildEventHandlerList(pkg.Element(Dts + "EventHandlers"), depth);
            // Executables are read last, but order does not matter: each builder reads only its
            // own container and fills a separate list.
            content.Executables   = buildExecutableList (pkg.Element(Dts + "Executables"),    depth);

            // Raw and normalized XML point to the same element, so nothing here rewrites the
            // package before hashing.
            content.PackageProperties.RawXml               = pkg;
            content.PackageProperties.NormalizedXml         = pkg;
            content.PackageProperties.NormalizedHash        = hashElement(pkg);
            // The second hash ignores every dts:VersionGUID in the tree, so two saves that differ
            // only in that GUID still compare equal on this hash while NormalizedHash differs.
            content.PackageProperties.NormalizedHashNoVersionGuid = HashElementExcludingVersionGuid(pkg);
            // The package root itself is treated as category "Package" with no executable type.
            content.PackageProperties.Properties            = buildPropertyList(pkg, "Package", null, depth);

            return content;
        }

        // Encoding-aware .dtsx byte parser:
        // BOM-driven, falls back to UTF-8 when no BOM present.
        public static XDocument ParseDtsxBytes(byte[] dtsxBytes)
        {
            // A null array makes the MemoryStream constructor throw ArgumentNullException.
            using (var ms = new MemoryStream(dtsxBytes, writable: false))
            using (var sr = new StreamReader(ms, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
            {
                string text = sr.ReadToEnd();
                // Whitespace is kept, so indentation text nodes become part of the serialized
                // element and reformatting a package changes its hashes.
                return XDocument.Parse(text, LoadOptions.PreserveWhitespace);
            }
        }

        // -----------------------------------------------------------------------
        // Fixed-shape container readers
        // -----------------------------------------------------------------------

        static List<CBPackageContentItem> buildItemList(XElement container, XName childName, string category, CBOptions.PackageContentDepthLevel depth)
        {
            // A missing container yields an empty list rather than null, so callers can enumerate
            // without checks.
            var list = new List<CBPackageContentItem>();
            if (container == null) return list;

            // Only direct children with the exact qualified name are read. Nested copies are not,
            // and duplicate names are all kept in document order.
            foreach (XElement child in container.Elements(childName))
            {
                string name = (string)child.Attribute(Dts + "ObjectName") ?? "(unnamed)";
                list.Add(makeItem(name, category, child, depth));
            }

            return list;
        }

        static List<CBPackageContentItem> buildParameterList(XElement container, CBOptions.PackageContentDepthLevel depth)
        {
            var list = new List<CBPackageContentItem>();
            if (container == null) return list;

            // Unlike the other readers, every child element is taken whatever its name, so
            // anything placed under the parameters container becomes a Parameter item.
            foreach (XElement child in container.Elements())
            {
                string name = (string)child.Attribute(Dts + "ObjectName") ?? "(unnamed)";
                list.Add(makeItem(name, "Parameter", child, depth));
            }

            return list;
        }

        static List<CBPackageContentItem> buildVariableList(XElement container, CBOptions.PackageContentDepthLevel depth)
        {
            var list = new List<CBPackageContentItem>();
            if (container == null) return list;

            foreach (XElement v in container.Elements(Dts + "Variable"))
            {
                string ns   = (string)v.Attribute(Dts + "Namespace") ?? "";
                string name = (string)v.Attribute(Dts + "ObjectName") ?? "(var)";
                // The item name joins the namespace and object name. For example Namespace "User"
                // and ObjectName "RowCount" give "User::RowCount". A missing namespace gives
                // "::RowCount", and a missing name gives "User::(var)".
                list.Add(makeItem(ns + "::" + name, "Variable", v, depth));
            }

            return list;
        }

        static List<CBPackageContentItem> buildPrecedenceConstraintList(XElement container, CBOptions.PackageContentDepthLevel depth)
        {
            var list = new List<CBPackageContentItem>();
            if (container == null) return list;

            foreach (XElement pc in container.Elements(Dts + "PrecedenceConstraint"))
            {
                string from = (string)pc.Attribute(Dts + "From") ?? "?";
                string to   = (string)pc.Attribute(Dts + "To")   ?? "?";
                // Constraints have no name of their own, so they are named by their endpoints,
                // e.g. "Package\A -> Package\B", with "?" for a missing end.
                list.Add(makeItem(from + " -> " + to, "PrecedenceConstraint", pc, depth));
            }

            return list;
        }

        // -----------------------------------------------------------------------
        // EventHandler / Executable readers
        // Both share the DtsExecutable shape; one helper handles both.
        // -----------------------------------------------------------------------

        static List<CBPackageContentExecutable> buildEventHandlerList(XElement container, CBOptions.PackageContentDepthLevel depth)
        {
            var list = new List<CBPackageContentExecutable>();
            if (container == null) return list;

            // Each handler goes through makeExecutable, which reads its nested executables,
            // variables and handlers, so handler bodies are walked as deeply as top-level
            // executables.
            foreach (XElement eh in container.Elements(Dts + "EventHandler"))
            {
                CBPackageContentExecutable exec = makeExecutable(eh, isEventHandler: true, depth);
                list.Add(exec);
            }

            return list;
        }

        static List<CBPackageContentExecutable> buildExecutableList(XElement container, CBOptions.PackageContentDepthLevel depth)
        {
            var list = new List<CBPackageContentExecutable>();
            if (container == null) return list;

            // Calls back into makeExecutable, which calls this method again for its own
            // Executables child. Recursion depth equals the container nesting in the XML.
            foreach (XElement exec in container.Elements(Dts + "Executable"))
                list.Add(makeExecutable(exec, isEventHandler: false, depth));

            return list;
        }

        static CBPackageContentExecutable makeExecutable(XElement e, bool isEventHandler, CBOptions.PackageContentDepthLevel depth)
        {
            string name;
            if (isEventHandler)
            {
                // For event handlers the event name is preferred as the display name (e.g.
                // "OnError"), then the object name, then a placeholder.
                name = (string)e.Attribute(Dts + "EventName")
                    ?? (string)e.Attribute(Dts + "ObjectName")
                    ?? "(handler)";
            }
            else
            {
                name = (string)e.Attribute(Dts + "ObjectName") ?? "(unnamed)";
            }

            // ExecutableType is preferred and CreationName is the fallback. An empty string means
            // no type-specific curated branch will match, so the generic whitelist is used.
            string execType = (string)e.Attribute(Dts + "ExecutableType")
                           ?? (string)e.Attribute(Dts + "CreationName")
                           ?? "";

            var item = new CBPackageContentExecutable();
            // The category chosen here decides which case of appendCuratedTopProperties the node
            // reaches.
            fillItem(item, name, isEventHandler ? "EventHandler" : "Executable", e);
            item.ExecutableType = execType;
            item.Properties     = buildPropertyList(e, isEventHandler ? "EventHandler" : "Executable", execType, depth);
            item.Executables    = buildExecutableList(e.Element(Dts + "Executables"), depth);
            item.Variables      = buildVariableList  (e.Element(Dts + "Variables"),   depth);
            item.PrecedenceConstraints = buildPrecedenceConstraintList(e.Element(Dts + "PrecedenceConstraints"), depth);
            item.EventHandlers  = buildEventHandlerList(e.Element(Dts + "EventHandlers"), depth);

            // Pipelines carry components in ObjectData/pipeline/components
            item.Components = buildDataFlowComponents(e, depth);

            return item;
        }

        static List<CBPackageContentItem> buildDataFlowComponents(XElement executable, CBOptions.PackageContentDepthLevel depth)
        {
            var list = new List<CBPackageContentItem>();

            XElement objectData = executable.Element(Dts + "ObjectData");
            // The pipeline, components and component elements are looked up without a namespace,
            // unlike the dts-qualified containers above.
            XElement pipeline = objectData?.Element("pipeline");
            if (pipeline == null) return list;

            XElement components = pipeline.Element("components");
            if (components == null) return list;

            foreach (XElement c in components.Elements("component"))
            {
                string name = (string)c.Attribute("name") ?? "(component)";
                // makeItem skips the generic property list for this category, and the line below
                // replaces it with the component-specific list.
                CBPackageContentItem item = makeItem(name, "Component", c, depth);
                item.Properties = buildComponentPropertyList(c, depth);
                list.Add(item);
            }

            return list;
        }

        // -----------------------------------------------------------------------
        // Item / property helpers
        // -----------------------------------------------------------------------

        static CBPackageContentItem makeItem(string name, string category, XElement raw, CBOptions.PackageContentDepthLevel depth)
        {
            var item = new CBPackageContentItem();
            fillItem(item, name, category, raw);
            // Components get their properties from buildComponentPropertyList instead, so the
            // dts-attribute walk is not applied to pipeline XML.
            if (category != "Component")
                item.Properties = buildPropertyList(raw, category, null, depth);
            return item;
        }

        static void fillItem(CBPackageContentItem item, string name, string category, XElement raw)
        {
            item.Name            = name;
            item.Category        = category;
            item.RawXml          = raw;
            item.NormalizedXml   = raw;
            // Every item's hash covers its whole serialized subtree, so a change anywhere inside a
            // container changes the container's hash too.
            item.NormalizedHash  = hashElement(raw);
        }

        // -----------------------------------------------------------------------
        // Property extraction
        // TopProperties emits only a curated, top-level whitelist per node type.
        // Other depths emit every dts-namespace attribute on the node and
        // every ObjectData child element's attributes.
        // -----------------------------------------------------------------------

        static List<CBPackageContentItem> buildPropertyList(XElement xml, string nodeCategory, string executableType, CBOptions.PackageContentDepthLevel depth)
        {
            var result = new List<CBPackageContentItem>();
            // None returns before anything is read, including property expressions and script
            // bodies.
            if (depth == CBOptions.PackageContentDepthLevel.None) return result;
            if (xml == null) return result;

            // Only a dts:Sensitive value of "True" in any letter case marks the node sensitive.
            // Any other value, or no attribute, leaves it readable.
            bool isSensitive = string.Equals((string)xml.Attribute(Dts + "Sensitive"), "True", StringComparison.OrdinalIgnoreCase);

            // PropertyExpressions are present at every depth (cheap & high-signal).
            foreach (XElement expr in xml.Elements(Dts + "PropertyExpression"))
            {
                string exprName = (string)expr.Attribute(Dts + "Name") ?? "(expr)";
                string exprText = expr.Value ?? string.Empty;
                // Expression text is taken from the element body and never scrubbed. The result
                // list starts with expressions, in document order.
                result.Add(makeProperty("Expression: " + exprName, exprText, expr, scrub: false, isSensitive: false));
            }

            if (depth == CBOptions.PackageContentDepthLevel.TopProperties)
            {
                appendCuratedTopProperties(result, xml, nodeCategory, executableType, isSensitive);
            }
            else
            {
                // Every dts-namespace attribute,
                // every ObjectData child element and its attributes.
                appendAllDtsAttributes(result, xml, isSensitive);

                XElement objectData = xml.Element(Dts + "ObjectData");
                if (objectData != null)
                {
                    // Only direct children of ObjectData are walked, with their attributes. Deeper
                    // descendants and element text are not included.
                    foreach (XElement child in objectData.Elements())
                        appendAllAttributes(result, child, isSensitive);
                }
            }

            // ScriptProject inside ObjectData: only at AllProperties / IncludeScriptBodies levels.
            if (depth == CBOptions.PackageContentDepthLevel.AllProperties || depth == CBOptions.PackageContentDepthLevel.IncludeScriptBodies)
                appendScriptBodies(result, xml);

            return result;
        }

        static List<CBPackageContentItem> buildComponentPropertyList(XElement component, CBOptions.PackageContentDepthLevel depth)
        {
            var result = new List<CBPackageContentItem>();
            if (depth == CBOptions.PackageContentDepthLevel.None) return result;
            if (component == null) return result;

            // The class ID is emitted first at every depth above None. It also drives the
            // whitelist lookup at TopProperties.
            string classId = (string)component.Attribute("componentClassID");
            if (!string.IsNullOrEmpty(classId))
                result.Add(makeProperty("componentClassID", classId, component, scrub: false, isSensitive: false));

            if (depth == CBOptions.PackageContentDepthLevel.TopProperties)
            {
                appendWhitelistedComponentProperties(result, component, classId);
                appendComponentConnectionName(result, component);
                // Returns here, so TopProperties never includes script bodies for components.
                return result;
            }

            // Every attribute on component + every <property name=...>
            foreach (XAttribute a in component.Attributes())
            {
                // Skipped because the class ID was already emitted above, which avoids a duplicate
                // entry.
                if (a.Name.LocalName == "componentClassID") continue; // already added
                result.Add(makeProperty(a.Name.LocalName, a.Value, component, scrub: false, isSensitive: false));
            }

            XElement properties = component.Element("properties");
            if (properties != null)
            {
                foreach (XElement p in properties.Elements("property"))
                {
                    string name = (string)p.Attribute("name") ?? "(prop)";
                    // Property values come from the element's text content, so a property with
                    // child elements yields their concatenated text.
                    string value = p.Value ?? string.Empty;
                    result.Add(makeProperty(name, value, p, scrub: false, isSensitive: false));
                }
            }

            if (depth == CBOptions.PackageContentDepthLevel.AllProperties || depth == CBOptions.PackageContentDepthLevel.IncludeScriptBodies)
                appendScriptBodiesForComponent(result, component);

            return result;
        }

        static void appendScriptBodies(List<CBPackageContentItem> result, XElement xml)
        {
            if (xml == null) return;
            XElement objectData = xml.Element(Dts + "ObjectData");
            if (objectData == null) return;
            // findScriptProject matches by local name only, so a ScriptProject element in any
            // namespace is found. Only the first direct child is used.
            XElement sp = findScriptProject(objectData);
            if (sp == null) return;
            emitScriptProjectChildren(result, sp);
        }

        static void appendScriptBodiesForComponent(List<CBPackageContentItem> result, XElement component)
        {
            if (component == null) return;
            // For components the ScriptProject is searched directly under the component element
            // rather than under ObjectData.
            XElement sp = findScriptProject(component);
            if (sp == null) return;
            emitScriptProjectChildren(result, sp);
        }

        static XElement findScriptProject(XElement parent)
        {
            foreach (XElement child in parent.Elements())
            {
                // Returns the first match only. Later ScriptProject siblings are ignored.
                if (child.Name.LocalName == "ScriptProject") return child;
            }
            return null;
        }

        static void emitScriptProjectChildren(List<CBPackageContentItem> result, XElement scriptProject)
        {
            // Each direct child of the ScriptProject, typically one per file, becomes its own
            // ScriptBody item.
            foreach (XElement f in scriptProject.Elements())
            {
                string name     = getAttributeByLocalName(f, "Name")     ?? "(unnamed)";
                string encoding = getAttributeByLocalName(f, "Encoding") ?? string.Empty;
                string textBody = f.Value ?? string.Empty;

                // The item value is a short summary; the full body stays on RawXml.
                string summary = string.Format("({0}, {1} chars)",
                    string.IsNullOrEmpty(encoding) ? "text" : encoding,
                    textBody.Length);

                result.Add(new CBPackageContentItem
                {
                    Name           = name,
                    Category       = "ScriptBody",
                    Value          = summary,
                    RawXml         = f,
                    NormalizedXml  = f,
                    NormalizedHash = hashString(name + "|" + encoding + "|" + textBody)
                });
            }
        }

        static string getAttributeByLocalName(XElement element, string localName)
        {
            foreach (XAttribute a in element.Attributes())
            {
                // Matches on local name alone, so the first attribute with that local name wins
                // whatever its namespace.
                if (a.Name.LocalName == localName) return a.Value;
            }
            return null;
        }

        // Decode a ScriptProject file's content honoring its Encoding attribute.
        // .cs files have Encoding="utf-8" and store plain C# in the element body.
        // .dll files (compiled assemblies) have Encoding="base64" and store base64
        // text that must be decoded before it can be displayed.
        public static string DecodeScriptBody(CBPackageContentItem item)
        {
            // Works from RawXml rather than Value, because Value holds only the summary written by
            // emitScriptBodies.
            if (item?.RawXml == null) return "(no content)";

            string encoding = GetScriptBodyEncoding(item);
            string raw      = item.RawXml.Value ?? string.Empty;

            // Empty, utf-8 and utf-16 bodies are already text in the XML, so they are returned
            // unchanged.
            if (string.IsNullOrEmpty(encoding)
                || encoding.Equals("utf-8", StringComparison.OrdinalIgnoreCase)
                || encoding.Equals("utf-16", StringComparison.OrdinalIgnoreCase))
            {
                return raw;
            }

            if (encoding.Equals("base64", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    byte[] bytes = Convert.FromBase64String(raw);
                    // Decoded bytes that pass the heuristic are read as UTF-8. Otherwise only a
                    // byte count is returned instead of binary text.
                    if (looksLikeText(bytes))
                        return Encoding.UTF8.GetString(bytes);
                    return string.Format("(binary content, {0} bytes — likely compiled assembly)", bytes.Length);
                }
                catch (FormatException)
                {
                    // Malformed base64 gives a placeholder string rather than an exception.
                    return "(invalid base64 content)";
                }
            }

            // An encoding value not listed above falls through to the raw element text.
            return raw;
        }

        public static string GetScriptBodyEncoding(CBPackageContentItem item)
        {
            if (item?.RawXml == null) return string.Empty;
            // Returns an empty string, never null, when there is no item, no XML or no Encoding
            // attribute.
            return getAttributeByLocalName(item.RawXml, "Encoding") ?? string.Empty;
        }

        // Heuristic: bytes look like text if there are no NULs in the first 512 bytes
        // and control-character density is low.
        static bool looksLikeText(byte[] bytes)
        {
            // Null or empty input counts as text. In DecodeScriptBody an empty decode therefore
            // returns an empty string.
            if (bytes == null || bytes.Length == 0) return true;
            // Only the first 512 bytes are checked, so binary content that starts after that
            // offset is not seen.
            int sampleSize = Math.Min(bytes.Length, 512);
            int controlCount = 0;
            for (int i = 0; i < sampleSize; i++)
            {
                byte b = bytes[i];
                if (b == 0) return false;
                // Tab, line feed, vertical tab, form feed and carriage return (0x09 to 0x0D) are
                // not counted. Bytes 0x20 and above, including high UTF-8 bytes, are never counted
                // either.
                if (b < 0x09 || (b > 0x0D && b < 0x20)) controlCount++;
            }
            // Integer test for a share under one quarter. With a 512-byte sample, 127 control
            // bytes give 508 < 512 (text), while 128 give 512, which fails.
            return (controlCount * 4) < sampleSize;   // < 25% control chars
        }

        // -----------------------------------------------------------------------
        // Whitelists
        // -----------------------------------------------------------------------

        struct ComponentWhitelistRule
        {
            /// <summary>
            /// Matched as a case-insensitive substring of the component's class ID, not as an exact
            /// identifier.
            /// </summary>
            public string   ClassIdToken;
            /// <summary>
            /// The property element names to emit, matched case-insensitively and reported under
            /// this spelling.
            /// </summary>
            public string[] PropertyNames;
        }

        /// <summary>
        /// Order matters: rules are tried top to bottom and the first whose token appears in the
        /// class ID is the only one applied.
        /// </summary>
        static readonly ComponentWhitelistRule[] ComponentTopWhitelist =
        {
            new ComponentWhitelistRule { ClassIdToken = "OLEDBDestination",      PropertyNames = new[] { "OpenRowset", "AccessMode", "FastLoadKeepIdentity", "FastLoadKeepNulls", "FastLoadMaxInsertCommitSize", "FastLoadOptions" } },
            new ComponentWhitelistRule { ClassIdToken = "OLEDBSource",           PropertyNames = new[] { "SqlCommand", "OpenRowset", "AccessMode" } },
            new ComponentWhitelistRule { ClassIdToken = "AdoNetDestination",     PropertyNames = new[] { "TableOrViewName", "BatchSize" } },
            new ComponentWhitelistRule { ClassIdToken = "AdoNetSource",          PropertyNames = new[] { "SqlCommand", "AccessMode" } },
            new ComponentWhitelistRule { ClassIdToken = "FlatFileDestination",   PropertyNames = new[] { "Overwrite", "Header" } },
            new ComponentWhitelistRule { ClassIdToken = "FlatFileSource",        PropertyNames = new[] { "RetainNulls", "FastParse" } },
            new ComponentWhitelistRule { ClassIdToken = "ExcelDestination",      PropertyNames = new[] { "OpenRowset", "AccessMode" } },
            new ComponentWhitelistRule { ClassIdToken = "ExcelSource",           PropertyNames = new[] { "OpenRowset", "AccessMode" } },
            new ComponentWhitelistRule { ClassIdToken = "Lookup",                PropertyNames = new[] { "SqlCommand", "SqlCommandParam", "CacheType", "NoMatchBehavior" } },
            new ComponentWhitelistRule { ClassIdToken = "MergeJoin",             PropertyNames = new[] { "JoinType", "NumKeyColumns" } },
            new ComponentWhitelistRule { ClassIdToken = "Aggregate",             PropertyNames = new[] { "KeyScale", "AutoExtendFactor" } },
            new ComponentWhitelistRule { ClassIdToken = "Sort",                  PropertyNames = new[] { "EliminateDuplicates", "MaximumThreads" } },
            new ComponentWhitelistRule { ClassIdToken = "RowCount",              PropertyNames = new[] { "VariableName" } },
            new ComponentWhitelistRule { ClassIdToken = "Pivot",                 PropertyNames = new[] { "PivotKeyValue" } },
            new ComponentWhitelistRule { ClassIdToken = "ManagedComponentHost",  PropertyNames = new[] { "ScriptComponentType", "ProjectKey" } }
        };

        static void appendWhitelistedComponentProperties(List<CBPackageContentItem> result, XElement component, string classId)
        {
            // Without a class ID or a properties element, a component contributes nothing from the
            // whitelist at TopProperties.
            if (string.IsNullOrEmpty(classId)) return;
            XElement properties = component.Element("properties");
            if (properties == null) return;

            foreach (var rule in ComponentTopWhitelist)
            {
                // For example, a class ID that contains "Lookup" anywhere selects the Lookup rule,
                // and none of the later rules are tried.
                if (classId.IndexOf(rule.ClassIdToken, StringComparison.OrdinalIgnoreCase) < 0) continue;

                foreach (string propName in rule.PropertyNames)
                {
                    XElement propEl = null;
                    // Rescans the property list once per whitelisted name. The first property with
                    // a matching name is used and later duplicates are ignored.
                    foreach (XElement p in properties.Elements("property"))
                    {
                        if (string.Equals((string)p.Attribute("name"), propName, StringComparison.OrdinalIgnoreCase))
                        { propEl = p; break; }
                    }
                    if (propEl != null)
                        result.Add(makeProperty(propName, propEl.Value ?? string.Empty, propEl, scrub: false, isSensitive: false));
                }
                // Returns even if the matched rule found none of its properties, so a later rule
                // that might also match is never tried.
                return; // first match wins
            }
        }

        static void appendComponentConnectionName(List<CBPackageContentItem> result, XElement component)
        {
            XElement conns = component.Element("connections");
            if (conns == null) return;
            // Only the first connection element is reported. Components with several connections
            // show just one name.
            XElement conn = conns.Element("connection");
            if (conn == null) return;
            string connName = (string)conn.Attribute("name");
            if (string.IsNullOrEmpty(connName)) return;
            result.Add(makeProperty("ConnectionName", connName, conn, scrub: false, isSensitive: false));
        }

        // -----------------------------------------------------------------------
        // Curated top-level property whitelist (TopProperties depth)
        // -----------------------------------------------------------------------

        static void appendCuratedTopProperties(List<CBPackageContentItem> result, XElement xml, string nodeCategory, string executableType, bool isSensitive)
        {
            // The category string set by the builders picks the branch. An unlisted category adds
            // nothing at TopProperties.
            switch (nodeCategory)
            {
                case "Package":
                {
                    tryAddDtsAttr(result, xml, "ProtectionLevel",          false);
                    tryAddDtsAttr(result, xml, "PackageType",              false);
                    tryAddDtsAttr(result, xml, "VersionMajor",             false);
                    tryAddDtsAttr(result, xml, "VersionMinor",             false);
                    tryAddDtsAttr(result, xml, "VersionBuild",             false);
                    tryAddDtsAttr(result, xml, "ExecutionTimeout",         false);
                    tryAddDtsAttr(result, xml, "MaxConcurrentExecutables", false);
                    tryAddDtsAttr(result, xml, "DelayValidation",          false);
                    break;
                }

                case "ConnectionManager":
                {
                    tryAddDtsAttr(result, xml, "CreationName", false);
                    // The connection string lives on a nested dts:ConnectionManager inside
                    // ObjectData, not on the outer node, so it is read from there.
                    XElement cmData = xml.Element(Dts + "ObjectData")?.Element(Dts + "ConnectionManager");
                    if (cmData != null)
                    {
                        // Single sensitive surface — scrub Password=..., Pwd=... and AccessToken=...
                        tryAddDtsAttr(result, cmData, "ConnectionString", scrub: true);
                        tryAddDtsAttr(result, cmData, "RetainSameConnection", false);
                    }
                    break;
                }

                case "LogProvider":
                {
                    tryAddDtsAttr(result, xml, "CreationName", false);
                    // The log provider config string can hold a connection string, so it is
                    // scrubbed the same way.
                    tryAddDtsAttr(result, xml, "ConfigString", scrub: true);
                    break;
                }

                case "Variable":
                {
                    tryAddDtsAttr(result, xml, "DataType", false);
                    // When marked sensitive, the stored value is never read, and a fixed
                    // placeholder is emitted in its place.
                    if (isSensitive)
                        result.Add(makeProperty("Value", "(sensitive)", xml, scrub: false, isSensitive: true));
                    else
                    {
                        // Only the first VariableValue child is used, and its text content becomes
                        // the property value.
                        XElement val = xml.Element(Dts + "VariableValue");
                        if (val != null)
                            result.Add(makeProperty("Value", val.Value ?? string.Empty, val, scrub: false, isSensitive: false));
                    }
                    tryAddDtsAttr(result, xml, "EvaluateAsExpression", false);
                    tryAddDtsAttr(result, xml, "Expression",            false);
                    tryAddDtsAttr(result, xml, "IncludeInDebugDump",    false);
                    break;
                }

                case "Parameter":
                {
                    tryAddDtsAttr(result, xml, "DataType",  false);
                    if (isSensitive)
                        result.Add(makeProperty("Value", "(sensitive)", xml, scrub: false, isSensitive: true));
                    else
                    {
                        // A parameter's value is taken from its first dts:Property child element's
                        // text.
                        XElement pr = xml.Element(Dts + "Property");
                        if (pr != null)
                            result.Add(makeProperty("Value", pr.Value ?? string.Empty, pr, scrub: false, isSensitive: false));
                    }
                    tryAddDtsAttr(result, xml, "Required",              false);
                    // The Sensitive flag itself is emitted as a property, so toggling it is
                    // visible even though the value is masked.
                    tryAddDtsAttr(result, xml, "Sensitive",             false);
                    break;
                }

                case "PrecedenceConstraint":
                {
                    tryAddDtsAttr(result, xml, "EvalOp",       false);
                    tryAddDtsAttr(result, xml, "Value",        false);
                    tryAddDtsAttr(result, xml, "Expression",   false);
                    tryAddDtsAttr(result, xml, "LogicalAnd",   false);
                    break;
                }

                case "EventHandler":
                {
                    tryAddDtsAttr(result, xml, "EventName",       false);
                    tryAddDtsAttr(result, xml, "DelayValidation", false);
                    break;
                }

                case "Executable":
                {
                    appendCuratedExecutableProperties(result, xml, executableType);
                    break;
                }
            }
        }

        static void appendCuratedExecutableProperties(List<CBPackageContentItem> result, XElement xml, string executableType)
        {
            // Null is treated as empty, which matches no branch and leads to the generic whitelist
            // at the end.
            string type = executableType ?? string.Empty;

            // ExecuteSQLTask — SqlStatementSource lives on dts:ObjectData/SQLTask:SqlTaskData
            if (type.IndexOf("ExecuteSQLTask", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("ExecuteSql",     StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // These attributes are in the SQLTask namespace, which is why the dedicated helper
                // is used rather than the dts one.
                XElement sqlData = xml.Element(Dts + "ObjectData")?.Element(SQLTask + "SqlTaskData");
                if (sqlData != null)
                {
                    tryAddSqlTaskAttr(result, sqlData, "SqlStatementSource");
                    tryAddSqlTaskAttr(result, sqlData, "Connection");
                    tryAddSqlTaskAttr(result, sqlData, "ResultType");
                    tryAddSqlTaskAttr(result, sqlData, "IsStoredProcedure");
                    tryAddSqlTaskAttr(result, sqlData, "TimeOut");
                    tryAddSqlTaskAttr(result, sqlData, "BypassPrepare");
                }
                return;
            }

            // Pipelines (Data Flow / SSIS native pipeline)
            if (type.IndexOf("Pipeline", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("DataFlow", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                XElement pipeline = xml.Element(Dts + "ObjectData")?.Element("pipeline");
                if (pipeline != null)
                {
                    // Pipeline settings are plain unnamespaced attributes on the pipeline element.
                    tryAddPlainAttr(result, pipeline, "DefaultBufferMaxRows");
                    tryAddPlainAttr(result, pipeline, "DefaultBufferSize");
                    tryAddPlainAttr(result, pipeline, "EngineThreads");
                    tryAddPlainAttr(result, pipeline, "RunInOptimizedMode");
                }
                return;
            }

            // Script Task / Script Component — language is on dts:ObjectData/ScriptProject
            if (type.IndexOf("ScriptTask", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("ScriptComponent", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                XElement sp = xml.Element(Dts + "ObjectData")?.Element("ScriptProject");
                if (sp != null)
                {
                    // Reads ScriptLanguage, or Language if that is missing. Either way it is
                    // reported under the name ScriptLanguage.
                    tryAddPlainAttr(result, sp, "ScriptLanguage", "Language");
                    tryAddPlainAttr(result, sp, "EntryPoint");
                    tryAddPlainAttr(result, sp, "ReadOnlyVariables");
                    tryAddPlainAttr(result, sp, "ReadWriteVariables");
                }
                return;
            }

            // Containers (Sequence / ForLoop / ForEach)
            if (type.IndexOf("Sequence", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("ForEach", StringComparison.OrdinalIgnoreCase) >= 0 ||
                type.IndexOf("ForLoop", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tryAddDtsAttr(result, xml, "DelayValidation", false);
                tryAddDtsAttr(result, xml, "TransactionOption", false);
                tryAddDtsAttr(result, xml, "IsolationLevel", false);
                // For-each containers also report the enumerator type from their nested
                // dts:ForEachEnumerator.
                if (type.IndexOf("ForEach", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    XElement fe = xml.Element(Dts + "ObjectData")?.Element(Dts + "ForEachEnumerator");
                    if (fe != null) tryAddDtsAttr(result, fe, "EnumeratorType", false);
                }
                return;
            }

            // File System Task
            if (type.IndexOf("FileSystem", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Uses the FileSystemData child when present, otherwise reads the attributes
                // directly from ObjectData.
                XElement fs = xml.Element(Dts + "ObjectData")?.Element(Dts + "FileSystemData") ?? xml.Element(Dts + "ObjectData");
                if (fs != null)
                {
                    tryAddDtsAttr(result, fs, "Operation", false);
                    tryAddDtsAttr(result, fs, "Source", false);
                    tryAddDtsAttr(result, fs, "Destination", false);
                    tryAddDtsAttr(result, fs, "OverwriteDestination", false);
                }
                return;
            }

            // Send Mail Task — only non-pass-word attrs at curated tier
            if (type.IndexOf("SendMail", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Send Mail attributes are read straight from ObjectData, and only the four listed
                // are emitted.
                XElement sm = xml.Element(Dts + "ObjectData");
                if (sm != null)
                {
                    tryAddDtsAttr(result, sm, "SmtpConnection", false);
                    tryAddDtsAttr(result, sm, "ToLine", false);
                    tryAddDtsAttr(result, sm, "Subject", false);
                    tryAddDtsAttr(result, sm, "Priority", false);
                }
                return;
            }

            // Fallback: dts:ObjectName already shown at node level; just add a tiny generic whitelist.
            tryAddDtsAttr(result, xml, "Description",         false);
            tryAddDtsAttr(result, xml, "DelayValidation",     false);
            tryAddDtsAttr(result, xml, "DisableEventHandlers", false);
            tryAddDtsAttr(result, xml, "FailPackageOnFailure", false);
        }

        // -----------------------------------------------------------------------
        // "All" depth: every dts-namespace attribute on element e.
        // Sensitive variable/parameter values are always suppressed.
        // -----------------------------------------------------------------------

        static void appendAllDtsAttributes(List<CBPackageContentItem> result, XElement e, bool isSensitive)
        {
            foreach (XAttribute attr in e.Attributes())
            {
                // Attributes outside the dts namespace are skipped here. appendAllAttributes is
                // used where every namespace is wanted.
                if (attr.Name.NamespaceName != Dts.NamespaceName) continue;
                bool isCredentialBearing = isCredentialBearingAttr(attr.Name.LocalName);
                // Only an attribute whose local name is Value is masked on a sensitive node. Other
                // attributes on that node are still shown.
                bool suppress            = isSensitive && string.Equals(attr.Name.LocalName, "Value", StringComparison.OrdinalIgnoreCase);
                string value             = suppress ? "(sensitive)" : (isCredentialBearing ? scrubCredentials(attr.Value) : attr.Value);
                // The hash is computed from the unscrubbed attribute, so two connection strings
                // differing only in password still produce different hashes.
                result.Add(makeProperty(attr.Name.LocalName, value, e, scrub: false, isSensitive: suppress, hashFromValue: attr.Value));
            }
        }

        static void appendAllAttributes(List<CBPackageContentItem> result, XElement e, bool isSensitive)
        {
            // Takes attributes in every namespace under their local name only, so two same-named
            // attributes in different namespaces produce two items with the same Name.
            foreach (XAttribute attr in e.Attributes())
            {
                bool isCredentialBearing = isCredentialBearingAttr(attr.Name.LocalName);
                bool suppress            = isSensitive && string.Equals(attr.Name.LocalName, "Value", StringComparison.OrdinalIgnoreCase);
                string value             = suppress ? "(sensitive)" : (isCredentialBearing ? scrubCredentials(attr.Value) : attr.Value);
                result.Add(makeProperty(attr.Name.LocalName, value, e, scrub: false, isSensitive: suppress, hashFromValue: attr.Value));
            }
        }

        // -----------------------------------------------------------------------
        // Tiny attribute helpers
        // -----------------------------------------------------------------------

        static void tryAddDtsAttr(List<CBPackageContentItem> result, XElement e, string localName, bool scrub = false)
        {
            // Absent attributes are skipped silently, so the curated lists simply omit properties
            // a node does not carry.
            XAttribute a = e.Attribute(Dts + localName);
            if (a == null) return;
            // The raw value goes into the hash and the scrubbed value is only displayed, which
            // keeps change detection on the real text.
            string displayValue = scrub ? scrubCredentials(a.Value) : a.Value;
            result.Add(makeProperty(localName, displayValue, e, scrub: false, isSensitive: false, hashFromValue: a.Value));
        }

        static void tryAddSqlTaskAttr(List<CBPackageContentItem> result, XElement e, string localName)
        {
            XAttribute a = e.Attribute(SQLTask + localName);
            if (a == null) return;
            // Not scrubbed. SQL statement text and the connection reference are shown as stored.
            result.Add(makeProperty(localName, a.Value, e, scrub: false, isSensitive: false));
        }

        static void tryAddPlainAttr(List<CBPackageContentItem> result, XElement e, string localName, string fallbackAttr = null)
        {
            // The fallback name is tried only when the primary attribute is missing. The emitted
            // property always uses the primary name.
            XAttribute a = e.Attribute(localName) ?? (fallbackAttr != null ? e.Attribute(fallbackAttr) : null);
            if (a == null) return;
            result.Add(makeProperty(localName, a.Value, e, scrub: false, isSensitive: false));
        }

        // -----------------------------------------------------------------------
        // Credential scrubbing
        // -----------------------------------------------------------------------

        static readonly Regex ScrubPassword = new Regex(
            @"(?i)\b(Password|Pwd|AccessToken)=([^;]*)",
            RegexOptions.Compiled);

        static bool isCredentialBearingAttr(string localName)
        {
            // Only these two attribute names are scrubbed in the all-attributes walks, compared
            // without regard to case.
            return string.Equals(localName, "ConnectionString", StringComparison.OrdinalIgnoreCase)
                || string.Equals(localName, "ConfigString",     StringComparison.OrdinalIgnoreCase);
        }

        public static string scrubCredentials(string s)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            // Keeps the key as written and replaces the value up to the next semicolon. For
            // example "Server=x;Password=abc;User=y" becomes "Server=x;Password=***;User=y".
            return ScrubPassword.Replace(s, m => m.Groups[1].Value + "=***");
        }

        static CBPackageContentItem makeProperty(string name, string displayValue, XElement source, bool scrub, bool isSensitive, string hashFromValue = null)
        {
            // The hash source falls back from the explicit raw value to the displayed value to
            // empty, so a null value still hashes as "name=".
            string hashFrom = hashFromValue ?? displayValue ?? string.Empty;
            // The scrub step runs only when the scrub flag is true.
            string valueToShow = scrub ? scrubCredentials(displayValue) : displayValue;
            return new CBPackageContentItem
            {
                Name           = name,
                Category       = "Property",
                Value          = valueToShow,
                RawXml         = source,
                NormalizedXml  = source,
                NormalizedHash = hashString(name + "=" + hashFrom)
            };
        }

        // -----------------------------------------------------------------------
        // Sha256 helpers
        // HashElementExcludingVersionGuid strips dts:VersionGUID before hashing.
        // -----------------------------------------------------------------------

        static string hashElement(XElement e)
        {
            if (e == null) return string.Empty;
            // Serialized without indentation, but whitespace nodes kept by ParseDtsxBytes are
            // still part of the text that is hashed.
            return hashString(e.ToString(SaveOptions.DisableFormatting));
        }

        public static string HashElementExcludingVersionGuid(XElement e)
        {
            if (e == null) return string.Empty;
            // The deep copy keeps the caller's tree unchanged. The GUIDs are removed only from the
            // clone.
            XElement clone = new XElement(e);
            // Covers the root and every descendant, so nested executables' VersionGUIDs are also
            // excluded from this hash.
            foreach (XElement el in clone.DescendantsAndSelf())
            {
                XAttribute g = el.Attribute(Dts + "VersionGUID");
                if (g != null) g.Remove();
            }
            return hashString(clone.ToString(SaveOptions.DisableFormatting));
        }

        static string hashString(string s)
        {
            // Null is hashed as the empty string, so null and empty inputs produce the same
            // digest.
            byte[] bytes = Encoding.UTF8.GetBytes(s ?? string.Empty);
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(bytes);
                var sb = new StringBuilder(h.Length * 2);
                // Lowercase hex with two digits per byte, giving a fixed 64-character string for
                // SHA-256.
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
