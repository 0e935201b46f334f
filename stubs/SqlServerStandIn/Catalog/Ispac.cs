// Part of the SQL Server stand-in: reads a project deployment file (.ispac) into what catalog.deploy_project stores.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using SqlServerStandIn.Sql;

namespace SqlServerStandIn.Catalog
{
    /// <summary>SSIS data type names (System.TypeCode names) and the SQL Server types the catalog keeps their values in.</summary>
    static class SsisTypes
    {
        static readonly Dictionary<int, string> ByCode = new Dictionary<int, string> {
            { 3, "Boolean" }, { 4, "Char" }, { 5, "SByte" }, { 6, "Byte" }, { 7, "Int16" }, { 8, "UInt16" }, { 9, "Int32" }, { 10, "UInt32" },
            { 11, "Int64" }, { 12, "UInt64" }, { 13, "Single" }, { 14, "Double" }, { 15, "Decimal" }, { 16, "DateTime" }, { 18, "String" } };

        public static string FromCode(string code) =>
            int.TryParse(code, out int c) && ByCode.TryGetValue(c, out var n) ? n : "String";

        /// <summary>The base SQL Server type of an SSIS type (null if the name is not an SSIS type).</summary>
        public static (TType Type, string Name)? Base(string ssis)
        {
            switch (ssis?.ToLowerInvariant())
            {
                case "boolean": return (TType.Bit, "bit");
                case "byte": return (TType.TinyInt, "tinyint");
                case "char": return (TType.Of(SqlType.NChar, 1), "nchar");
                case "datetime": return (TType.DateTime, "datetime");
                case "decimal": return (TType.Decimal, "decimal");
                case "double": return (TType.Float, "float");
                case "int16": return (TType.SmallInt, "smallint");
                case "int32": return (TType.Int, "int");
                case "int64": return (TType.BigInt, "bigint");
                case "sbyte": return (TType.SmallInt, "smallint");
                case "single": return (TType.Float, "real");
                case "string": return (TType.NVarCharMax, "nvarchar");
                case "uint16": return (TType.Int, "int");
                case "uint32": return (TType.BigInt, "bigint");
                case "uint64": return (TType.BigInt, "bigint");
                default: return null;
            }
        }

        /// <summary>The value of a parameter as written in the project's XML, in its base type.</summary>
        public static object Parse(string text, string ssis)
        {
            if (text == null) return null;
            var b = Base(ssis);
            if (b == null) return text;
            if (b.Value.Type.T == SqlType.Bit)
            {
                var t = text.Trim();
                return t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            if (b.Value.Type.T == SqlType.DateTime)
            {
                if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)) return dt;
                return null;
            }
            try { return Conv.To(text, TType.NVarCharMax, b.Value.Type); }
            catch (TsqlError) { return null; }
        }
    }

    sealed class IspacParam
    {
        public int ObjectType;            // 20 project, 30 package
        public string ObjectName, Name, DataType, Description;
        public bool Required, Sensitive;
        public object Value;
    }

    sealed class IspacPackage
    {
        public string Name, Description, VersionComments;
        public Guid? PackageGuid, VersionGuid;
        public int FormatVersion, VersionMajor, VersionMinor, VersionBuild;
        public bool EntryPoint = true;
    }

    /// <summary>A project deployment file (.ispac: a zip with @Project.manifest, .dtsx packages, .conmgr connection
    /// managers) as deploy_project stores it: the project, its packages and their parameters.</summary>
    sealed class IspacProject
    {
        public string Name, Description;
        public int FormatVersion = 1;
        public List<IspacPackage> Packages = new List<IspacPackage>();
        public List<IspacParam> Params = new List<IspacParam>();

        static readonly XNamespace Ssis = "www.microsoft.com/SqlServer/SSIS";
        static readonly XNamespace Dts = "www.microsoft.com/SqlServer/Dts";

        public static IspacProject Read(byte[] bytes)
        {
            using (var ms = new MemoryStream(bytes, false))
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var e in zip.Entries) entries[Uri.UnescapeDataString(e.FullName)] = e;
                XDocument Load(string n)
                {
                    if (!entries.TryGetValue(n, out var e)) return null;
                    using (var s = e.Open()) return XDocument.Load(s);
                }
                var manifest = Load("@Project.manifest") ?? throw new InvalidDataException("The project file does not contain @Project.manifest.");
                var root = manifest.Root;
                var props = Props(root.Element(Ssis + "Properties"));
                var p = new IspacProject
                {
                    Name = props.GetValueOrDefault("Name"),
                    Description = props.GetValueOrDefault("Description"),
                };
                if (int.TryParse(props.GetValueOrDefault("FormatVersion"), out int fv)) p.FormatVersion = fv;
                if (string.IsNullOrEmpty(p.Name)) throw new InvalidDataException("The project manifest does not name the project.");

                var projectParams = root.Element(Ssis + "Parameters")?.Elements(Ssis + "Parameter").ToList();
                if ((projectParams == null || projectParams.Count == 0) && Load("Project.params") is XDocument paramsDoc)
                    projectParams = paramsDoc.Root.Elements(Ssis + "Parameter").ToList();
                foreach (var e in projectParams ?? new List<XElement>()) p.Add(SsisParam(e, 20, p.Name));

                // Connection manager parameters: as the manifest lists them, plus any a .conmgr file shows that it does not.
                var deployInfo = root.Element(Ssis + "DeploymentInfo");
                foreach (var e in deployInfo?.Element(Ssis + "ProjectConnectionParameters")?.Elements(Ssis + "Parameter") ?? Enumerable.Empty<XElement>())
                    p.Add(SsisParam(e, 20, p.Name));
                foreach (var cm in root.Element(Ssis + "ConnectionManagers")?.Elements(Ssis + "ConnectionManager") ?? Enumerable.Empty<XElement>())
                {
                    var doc = Load((string)cm.Attribute(Ssis + "Name"));
                    if (doc != null) foreach (var x in ConnectionParams(doc.Root, 20, p.Name)) p.Add(x);
                }

                var meta = deployInfo?.Element(Ssis + "PackageInfo")?.Elements(Ssis + "PackageMetaData")
                    .ToDictionary(x => (string)x.Attribute(Ssis + "Name"), StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, XElement>();
                foreach (var pe in root.Element(Ssis + "Packages")?.Elements(Ssis + "Package") ?? Enumerable.Empty<XElement>())
                {
                    string file = (string)pe.Attribute(Ssis + "Name");
                    var pkg = new IspacPackage { Name = file, EntryPoint = (string)pe.Attribute(Ssis + "EntryPoint") != "0" };
                    var dtsx = Load(file)?.Root;
                    meta.TryGetValue(file, out var md);
                    var mp = Props(md?.Element(Ssis + "Properties"));
                    string A(string n) => (string)dtsx?.Attribute(Dts + n) ?? mp.GetValueOrDefault(n);
                    pkg.Description = A("Description");
                    pkg.VersionComments = A("VersionComments");
                    pkg.PackageGuid = Guid.TryParse(A("DTSID") ?? mp.GetValueOrDefault("ID"), out var g) ? g : (Guid?)null;
                    pkg.VersionGuid = Guid.TryParse(A("VersionGUID"), out var vg) ? vg : (Guid?)null;
                    pkg.VersionMajor = Int(A("VersionMajor"), 1);
                    pkg.VersionMinor = Int(A("VersionMinor"), 0);
                    pkg.VersionBuild = Int(A("VersionBuild"), 0);
                    pkg.FormatVersion = Int(dtsx?.Elements(Dts + "Property").FirstOrDefault(x => (string)x.Attribute(Dts + "Name") == "PackageFormatVersion")?.Value
                                            ?? mp.GetValueOrDefault("PackageFormatVersion"), 8);
                    p.Packages.Add(pkg);
                    foreach (var pp in md?.Element(Ssis + "Parameters")?.Elements(Ssis + "Parameter") ?? Enumerable.Empty<XElement>())
                        p.Add(SsisParam(pp, 30, file));
                    if (dtsx != null)
                    {
                        foreach (var pp in dtsx.Element(Dts + "PackageParameters")?.Elements(Dts + "PackageParameter") ?? Enumerable.Empty<XElement>())
                            p.Add(DtsParam(pp, file));
                        foreach (var cm in dtsx.Element(Dts + "ConnectionManagers")?.Elements(Dts + "ConnectionManager") ?? Enumerable.Empty<XElement>())
                            foreach (var x in ConnectionParams(cm, 30, file)) p.Add(x);
                    }
                }
                return p;
            }
        }

        void Add(IspacParam x)
        {
            if (!Params.Any(q => q.ObjectType == x.ObjectType && q.ObjectName.Equals(x.ObjectName, StringComparison.OrdinalIgnoreCase) && q.Name.Equals(x.Name, StringComparison.OrdinalIgnoreCase)))
                Params.Add(x);
        }

        static int Int(string s, int def) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : def;
        static bool Flag(string s) => s != null && (s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));

        static Dictionary<string, string> Props(XElement container)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in container?.Elements(Ssis + "Property") ?? Enumerable.Empty<XElement>())
                d[(string)e.Attribute(Ssis + "Name") ?? ""] = e.Value;
            return d;
        }

        /// <summary>A parameter in the SSIS project format (@Project.manifest, Project.params).</summary>
        static IspacParam SsisParam(XElement e, int objectType, string objectName)
        {
            var pr = Props(e.Element(Ssis + "Properties"));
            var prm = new IspacParam
            {
                ObjectType = objectType, ObjectName = objectName, Name = (string)e.Attribute(Ssis + "Name"),
                DataType = SsisTypes.FromCode(pr.GetValueOrDefault("DataType")), Description = pr.GetValueOrDefault("Description"),
                Required = Flag(pr.GetValueOrDefault("Required")), Sensitive = Flag(pr.GetValueOrDefault("Sensitive"))
            };
            if (pr.TryGetValue("Value", out var v)) prm.Value = SsisTypes.Parse(v, prm.DataType);
            return prm;
        }

        /// <summary>A package parameter in the package format (DTS:PackageParameters of a .dtsx).</summary>
        static IspacParam DtsParam(XElement e, string package)
        {
            var prm = new IspacParam
            {
                ObjectType = 30, ObjectName = package, Name = (string)e.Attribute(Dts + "ObjectName"),
                DataType = SsisTypes.FromCode((string)e.Attribute(Dts + "DataType")), Description = (string)e.Attribute(Dts + "Description"),
                Required = Flag((string)e.Attribute(Dts + "Required")), Sensitive = Flag((string)e.Attribute(Dts + "Sensitive"))
            };
            var val = e.Elements(Dts + "Property").FirstOrDefault(x => (string)x.Attribute(Dts + "Name") == "ParameterValue");
            if (val != null) prm.Value = SsisTypes.Parse(val.Value, prm.DataType);
            return prm;
        }

        static readonly HashSet<string> NotProperties = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "ConnectionString", "DTSID", "ObjectName", "CreationName", "refId", "Retain", "Password", "Description" };

        /// <summary>The parameters the catalog makes of a connection manager: CM.&lt;name&gt;.&lt;property&gt; for its
        /// connection string and the properties it exposes (those in the connection string for database connections,
        /// the connection manager's own attributes otherwise).</summary>
        static IEnumerable<IspacParam> ConnectionParams(XElement cm, int objectType, string objectName)
        {
            string name = (string)cm.Attribute(Dts + "ObjectName");
            if (string.IsNullOrEmpty(name)) yield break;
            string creation = ((string)cm.Attribute(Dts + "CreationName") ?? "").ToUpperInvariant();
            var inner = cm.Element(Dts + "ObjectData")?.Elements().FirstOrDefault();
            string cs = (string)inner?.Attribute(Dts + "ConnectionString") ?? (string)cm.Attribute(Dts + "ConnectionString");
            IspacParam P(string prop, string type, object value, bool sensitive = false) => new IspacParam
            { ObjectType = objectType, ObjectName = objectName, Name = "CM." + name + "." + prop, DataType = type, Value = value, Sensitive = sensitive };

            yield return P("ConnectionString", "String", cs);
            if (creation.StartsWith("OLEDB") || creation.StartsWith("ADO.NET") || creation.StartsWith("ODBC") || creation.StartsWith("MSOLAP"))
            {
                var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in (cs ?? "").Split(';'))
                {
                    int eq = kv.IndexOf('=');
                    if (eq > 0) parts[kv.Substring(0, eq).Trim()] = kv.Substring(eq + 1).Trim();
                }
                string Get(params string[] keys) => keys.Select(k => parts.GetValueOrDefault(k)).FirstOrDefault(v => v != null);
                yield return P("InitialCatalog", "String", Get("Initial Catalog", "Database"));
                yield return P("Password", "String", null, true);
                yield return P("RetainSameConnection", "Boolean", Flag((string)inner?.Attribute(Dts + "Retain")));
                yield return P("ServerName", "String", Get("Data Source", "Server", "Address"));
                yield return P("UserName", "String", Get("User ID", "UID", "User"));
                yield break;
            }
            foreach (var a in inner?.Attributes() ?? Enumerable.Empty<XAttribute>())
            {
                if (a.Name.Namespace != Dts || NotProperties.Contains(a.Name.LocalName)) continue;
                string v = a.Value;
                if (bool.TryParse(v, out bool b)) yield return P(a.Name.LocalName, "Boolean", b);
                else if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) yield return P(a.Name.LocalName, "Int32", i);
                else yield return P(a.Name.LocalName, "String", v);
            }
        }
    }
}
