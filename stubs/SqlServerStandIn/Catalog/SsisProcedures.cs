// Part of the SQL Server stand-in: the SSISDB catalog procedures (catalog.* and internal.get_project_internal).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SqlServerStandIn.Sql;

namespace SqlServerStandIn.Catalog
{
    /// <summary>What a procedure runs against: the session and the schema name of the attached SSISDB.</summary>
    sealed class ProcContext
    {
        public readonly Runner Runner;
        public readonly string Alias;
        public ProcContext(Runner runner, string alias) { Runner = runner; Alias = alias; }
        public SessionState St => Runner.State;
        public string T(string table) => Translator.Q(Alias) + "." + Translator.Q(table);
        static object Store(object v) => v is byte[] ? v : Conv.ToStore(v, TType.OfClr(v));
        public List<object[]> Query(string sql, params object[] ps) => Db.Query(St, sql, ps.Select(Store).ToList());
        public object Scalar(string sql, params object[] ps) { var r = Query(sql, ps); return r.Count == 0 ? null : r[0][0]; }
        public int Exec(string sql, params object[] ps) => Db.NonQuery(St, sql, ps.Select(Store).ToList());
        public long Insert(string sql, params object[] ps) { Exec(sql, ps); return (long)Scalar("SELECT last_insert_rowid()"); }
        public DateTimeOffset Now => DateTimeOffset.Now;
        public string Login => St.Login;
        public byte[] Sid
        {
            get
            {
                // This stub makes the SID from a SHA-256 hash of the upper-cased login name, so
                // any two sessions with the same name get the same bytes; SQL Server instead
                // records the SID it holds for the login.
                var h = SHA256.HashData(Encoding.Unicode.GetBytes(Login.ToUpperInvariant()));
                var sid = new byte[28];
                new byte[] { 1, 5, 0, 0, 0, 0, 0, 5, 21, 0, 0, 0 }.CopyTo(sid, 0);
                Array.Copy(h, 0, sid, 12, 16);
                return sid;
            }
        }
    }

    sealed class ProcParam
    {
        public string Name; public TType Type; public bool Output, Optional; public object Default;
        public ProcParam(string name, TType type, bool optional = false, bool output = false, object def = null)
        { Name = name; Type = type; Optional = optional || output; Output = output; Default = def; }
    }

    sealed class ProcDef
    {
        public string Schema, Name; public ProcParam[] Params;
        public Func<ProcContext, Dictionary<string, object>, int> Body;
    }

    /// <summary>The catalog procedures, doing their work on the internal tables. Sensitive values are kept readable, tagged
    /// with the name of the key that would protect them (a stand-in for SQL Server's encryption), and come back through
    /// DecryptByKey only while that key is open.</summary>
    static class SsisProcedures
    {
        static readonly TType Name128 = TType.SysName, Desc = TType.Of(SqlType.NVarChar, 1024), Char1 = TType.Of(SqlType.Char, 1);
        static readonly string[] EnvTypes = { "Boolean", "Byte", "DateTime", "Decimal", "Double", "Int16", "Int32", "Int64", "SByte", "Single", "String", "UInt32", "UInt64" };

        static TsqlError Err(int number, string text) => new TsqlError(number, 16, 1, text, false);
        static string S(Dictionary<string, object> a, string n) => a[n] as string;
        static long L(object v) => Convert.ToInt64(v);

        static readonly Dictionary<string, ProcDef> Procs = new List<ProcDef>
        {
            P("catalog", "create_folder", CreateFolder, new ProcParam("@folder_name", Name128), new ProcParam("@folder_id", TType.BigInt, output: true)),
            P("catalog", "set_folder_description", SetFolderDescription, new ProcParam("@folder_name", Name128), new ProcParam("@folder_description", Desc)),
            P("catalog", "rename_folder", RenameFolder, new ProcParam("@old_name", Name128), new ProcParam("@new_name", Name128)),
            P("catalog", "delete_folder", DeleteFolder, new ProcParam("@folder_name", Name128)),
            P("catalog", "deploy_project", DeployProject, new ProcParam("@folder_name", Name128), new ProcParam("@project_name", Name128),
                new ProcParam("@project_stream", TType.VarBinaryMax), new ProcParam("@operation_id", TType.BigInt, output: true)),
            P("catalog", "delete_project", DeleteProject, new ProcParam("@folder_name", Name128), new ProcParam("@project_name", Name128)),
            P("catalog", "get_project", GetProject, new ProcParam("@folder_name", Name128), new ProcParam("@project_name", Name128)),
            P("internal", "get_project_internal", GetProjectInternal, new ProcParam("@project_version_lsn", TType.BigInt), new ProcParam("@project_id", TType.BigInt),
                new ProcParam("@project_name", Name128)),
            P("catalog", "create_environment", CreateEnvironment, new ProcParam("@folder_name", Name128), new ProcParam("@environment_name", Name128),
                new ProcParam("@environment_description", Desc, optional: true)),
            P("catalog", "delete_environment", DeleteEnvironment, new ProcParam("@folder_name", Name128), new ProcParam("@environment_name", Name128)),
            P("catalog", "create_environment_variable", CreateEnvironmentVariable, new ProcParam("@folder_name", Name128), new ProcParam("@environment_name", Name128),
                new ProcParam("@variable_name", Name128), new ProcParam("@data_type", Name128), new ProcParam("@sensitive", TType.Bit),
                new ProcParam("@value", TType.Variant), new ProcParam("@description", Desc, optional: true)),
            P("catalog", "delete_environment_variable", DeleteEnvironmentVariable, new ProcParam("@folder_name", Name128), new ProcParam("@environment_name", Name128),
                new ProcParam("@variable_name", Name128)),
            P("catalog", "set_environment_variable_value", SetEnvironmentVariableValue, new ProcParam("@folder_name", Name128), new ProcParam("@environment_name", Name128),
                new ProcParam("@variable_name", Name128), new ProcParam("@value", TType.Variant)),
            P("catalog", "set_environment_variable_protection", SetEnvironmentVariableProtection, new ProcParam("@folder_name", Name128),
                new ProcParam("@environment_name", Name128), new ProcParam("@variable_name", Name128), new ProcParam("@sensitive", TType.Bit)),
            P("catalog", "set_environment_variable_property", SetEnvironmentVariableProperty, new ProcParam("@folder_name", Name128),
                new ProcParam("@environment_name", Name128), new ProcParam("@variable_name", Name128), new ProcParam("@property_name", Name128),
                new ProcParam("@property_value", TType.Of(SqlType.NVarChar, 4000))),
            P("catalog", "create_environment_reference", CreateEnvironmentReference, new ProcParam("@folder_name", Name128), new ProcParam("@project_name", Name128),
                new ProcParam("@environment_name", Name128), new ProcParam("@reference_type", Char1),
                new ProcParam("@environment_folder_name", Name128, optional: true), new ProcParam("@reference_id", TType.BigInt, output: true)),
            P("catalog", "delete_environment_reference", DeleteEnvironmentReference, new ProcParam("@reference_id", TType.BigInt)),
            P("catalog", "set_object_parameter_value", SetObjectParameterValue, new ProcParam("@object_type", TType.SmallInt), new ProcParam("@folder_name", Name128),
                new ProcParam("@project_name", Name128), new ProcParam("@parameter_name", Name128), new ProcParam("@parameter_value", TType.Variant),
                new ProcParam("@object_name", TType.Of(SqlType.NVarChar, 260), optional: true), new ProcParam("@value_type", Char1, optional: true, def: "V")),
            P("catalog", "clear_object_parameter_value", ClearObjectParameterValue, new ProcParam("@folder_name", Name128), new ProcParam("@project_name", Name128),
                new ProcParam("@object_type", TType.SmallInt), new ProcParam("@object_name", TType.Of(SqlType.NVarChar, 260), optional: true),
                new ProcParam("@parameter_name", Name128)),
            P("catalog", "configure_catalog", ConfigureCatalog, new ProcParam("@property_name", TType.Of(SqlType.NVarChar, 255)),
                new ProcParam("@property_value", TType.Of(SqlType.NVarChar, 255))),
        }.ToDictionary(p => p.Schema + "." + p.Name, StringComparer.OrdinalIgnoreCase);

        static ProcDef P(string schema, string name, Func<ProcContext, Dictionary<string, object>, int> body, params ProcParam[] ps) =>
            new ProcDef { Schema = schema, Name = name, Params = ps, Body = body };

        public static ProcDef Find(string schema, string name) => Procs.TryGetValue(schema + "." + name, out var p) ? p : null;

        /// <summary>Binds arguments by name or position as SQL Server does, runs the procedure in a savepoint, returns OUTPUTs.</summary>
        public static int Invoke(ProcDef def, List<ProcArg> args, ProcContext cx, int line)
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            var bound = new Dictionary<ProcArg, ProcParam>();
            bool named = false;
            for (int i = 0; i < args.Count; i++)
            {
                var a = args[i];
                ProcParam p;
                if (a.Name != null)
                {
                    named = true;
                    p = def.Params.FirstOrDefault(x => x.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new TsqlError(8145, 16, 2, $"{a.Name} is not a parameter for procedure {def.Name}.", false, line);
                }
                else
                {
                    if (named) throw new TsqlError(119, 15, 1, $"Must pass parameter number {i + 1} and subsequent parameters as '@name = value'. After the form '@name = value' has been used, all subsequent parameters must be passed in the form '@name = value'.", false, line);
                    if (i >= def.Params.Length) throw new TsqlError(8144, 16, 2, $"Procedure or function {def.Name} has too many arguments specified.", false, line);
                    p = def.Params[i];
                }
                if (a.Output && !p.Output)
                    throw new TsqlError(8162, 16, 2, $"The formal parameter \"{p.Name}\" was not declared as an OUTPUT parameter, but the actual parameter passed in requested output.", false, line);
                bound[a] = p;
                if (a.IsDefault) continue;
                try { values[p.Name] = Conv.To(a.Value, a.Type, p.Type); }
                catch (TsqlError)
                { throw new TsqlError(8114, 16, 5, $"Error converting data type {Conv.BaseName(a.Type ?? TType.NVarCharMax)} to {Conv.BaseName(p.Type)}.", false, line); }
            }
            foreach (var p in def.Params)
                if (!values.ContainsKey(p.Name))
                {
                    if (!p.Optional)
                        throw new TsqlError(201, 16, 4, $"Procedure or function '{def.Name}' expects parameter '{p.Name}', which was not supplied.", false, line);
                    values[p.Name] = p.Default;
                }
            int rc;
            cx.Exec("SAVEPOINT ssisdb_proc");
            try
            {
                rc = def.Body(cx, values);
                cx.Exec("RELEASE ssisdb_proc");
            }
            catch
            {
                cx.Exec("ROLLBACK TO ssisdb_proc");
                cx.Exec("RELEASE ssisdb_proc");
                throw;
            }
            foreach (var a in args)
                if (a.Output && bound.TryGetValue(a, out var p) && p.Output)
                { a.Value = values[p.Name]; a.Type = p.Type; a.Returned = true; }
            return rc;
        }

        // ---------------- sensitive values ----------------

        public static byte[] Protect(string key, object value)
        {
            var k = Encoding.UTF8.GetBytes(key);
            var v = Conv.EncodeVariant(value);
            var r = new byte[k.Length + 1 + v.Length];
            k.CopyTo(r, 0); v.CopyTo(r, k.Length + 1);
            return r;
        }

        public static (string Key, byte[] Value) Unprotect(byte[] b)
        {
            int z = Array.IndexOf(b, (byte)0);
            if (z <= 0) return (null, null);
            var v = new byte[b.Length - z - 1];
            Array.Copy(b, z + 1, v, 0, v.Length);
            return (Encoding.UTF8.GetString(b, 0, z), v);
        }

        static string EnvKey(long environmentId) => "MS_Enckey_Env_" + environmentId;
        static string ProjectKey(long projectId) => "MS_Enckey_Proj_" + projectId;

        /// <summary>The catalog's symmetric keys: one per environment and one per project, each with its certificate.</summary>
        public static bool KeyExists(ProcContext cx, string key, string certificate)
        {
            foreach (var (kp, cp, table, col) in new[] { ("MS_Enckey_Env_", "MS_Cert_Env_", "internal.environments", "environment_id"),
                                                         ("MS_Enckey_Proj_", "MS_Cert_Proj_", "internal.projects", "project_id") })
            {
                if (!key.StartsWith(kp, StringComparison.OrdinalIgnoreCase) || !long.TryParse(key.Substring(kp.Length), out long id)) continue;
                return certificate.Equals(cp + id, StringComparison.OrdinalIgnoreCase) && cx.Scalar($"SELECT 1 FROM {cx.T(table)} WHERE {col} = $p0", id) != null;
            }
            return false;
        }

        // ---------------- lookups ----------------

        static long Folder(ProcContext cx, string name)
        {
            var id = cx.Scalar($"SELECT folder_id FROM {cx.T("internal.folders")} WHERE name = $p0", name);
            if (id == null) throw Err(27104, $"The folder '{name}' does not exist or you have not been granted the appropriate permissions to access it.");
            return (long)id;
        }

        static (long Id, long Lsn) Project(ProcContext cx, string folder, string name)
        {
            long f = Folder(cx, folder);
            var r = cx.Query($"SELECT project_id, object_version_lsn FROM {cx.T("internal.projects")} WHERE folder_id = $p0 AND name = $p1", f, name);
            if (r.Count == 0) throw Err(27109, $"The project '{name}' does not exist or you have not been granted the appropriate permissions to access it.");
            return ((long)r[0][0], (long)r[0][1]);
        }

        static long Environment(ProcContext cx, string folder, string name)
        {
            long f = Folder(cx, folder);
            var id = cx.Scalar($"SELECT environment_id FROM {cx.T("internal.environments")} WHERE folder_id = $p0 AND environment_name = $p1", f, name);
            if (id == null) throw Err(27182, $"The environment '{name}' does not exist or you have not been granted the appropriate permissions to access it.");
            return (long)id;
        }

        static (long Id, string Type, bool Sensitive, object Value) Variable(ProcContext cx, long env, string name)
        {
            var r = cx.Query($"SELECT variable_id, type, sensitive, value, sensitive_value FROM {cx.T("internal.environment_variables")} WHERE environment_id = $p0 AND name = $p1", env, name);
            if (r.Count == 0) throw Err(27183, $"The environment variable '{name}' does not exist or you have not been granted the appropriate permissions to access it.");
            bool sens = L(r[0][2]) != 0;
            object v = sens ? (r[0][4] is byte[] p ? Conv.DecodeVariant(Unprotect(p).Value) : null) : Conv.FromStore(r[0][3], TType.Variant);
            return ((long)r[0][0], (string)r[0][1], sens, v);
        }

        static void Required(Dictionary<string, object> a, params string[] names)
        {
            foreach (var n in names)
                if (a[n] == null || (a[n] is string s && s.Trim().Length == 0))
                    throw Err(27138, $"The input parameter '{n}' cannot be null or empty.");
        }

        static object ToType(object value, string ssisType, string what)
        {
            if (value == null) return null;
            var b = SsisTypes.Base(ssisType);
            if (b == null) return value;
            try { return Conv.To(value, TType.OfClr(value), b.Value.Type); }
            catch (TsqlError) { throw Err(27147, $"The data type of the input value is not compatible with the data type of the '{what}'."); }
        }

        // ---------------- folders ----------------

        static int CreateFolder(ProcContext cx, Dictionary<string, object> a)
        {
            Required(a, "@folder_name");
            string name = S(a, "@folder_name");
            if (cx.Scalar($"SELECT 1 FROM {cx.T("internal.folders")} WHERE name = $p0", name) != null)
                throw Err(27190, $"The folder '{name}' already exists or you have not been granted the appropriate permissions to create it.");
            a["@folder_id"] = cx.Insert($"INSERT INTO {cx.T("internal.folders")} (name, description, created_by_sid, created_by_name, created_time) VALUES ($p0, NULL, $p1, $p2, $p3)",
                name, cx.Sid, cx.Login, cx.Now);
            return 0;
        }

        static int SetFolderDescription(ProcContext cx, Dictionary<string, object> a)
        {
            long f = Folder(cx, S(a, "@folder_name"));
            cx.Exec($"UPDATE {cx.T("internal.folders")} SET description = $p0 WHERE folder_id = $p1", a["@folder_description"], f);
            return 0;
        }

        static int RenameFolder(ProcContext cx, Dictionary<string, object> a)
        {
            Required(a, "@new_name");
            long f = Folder(cx, S(a, "@old_name"));
            string nn = S(a, "@new_name");
            var other = cx.Scalar($"SELECT folder_id FROM {cx.T("internal.folders")} WHERE name = $p0", nn);
            if (other != null && (long)other != f)
                throw Err(27190, $"The folder '{nn}' already exists or you have not been granted the appropriate permissions to create it.");
            cx.Exec($"UPDATE {cx.T("internal.folders")} SET name = $p0 WHERE folder_id = $p1", nn, f);
            return 0;
        }

        static int DeleteFolder(ProcContext cx, Dictionary<string, object> a)
        {
            string name = S(a, "@folder_name");
            long f = Folder(cx, name);
            if (cx.Scalar($"SELECT 1 FROM {cx.T("internal.projects")} WHERE folder_id = $p0 UNION ALL SELECT 1 FROM {cx.T("internal.environments")} WHERE folder_id = $p0", f) != null)
                throw Err(27193, $"Failed to delete the folder '{name}' because it is not empty.");
            cx.Exec($"DELETE FROM {cx.T("internal.folders")} WHERE folder_id = $p0", f);
            return 0;
        }

        // ---------------- projects ----------------

        static int DeployProject(ProcContext cx, Dictionary<string, object> a)
        {
            Required(a, "@folder_name", "@project_name");
            string folderName = S(a, "@folder_name"), name = S(a, "@project_name");
            long folder = Folder(cx, folderName);
            var bytes = a["@project_stream"] as byte[];
            if (bytes == null || bytes.Length == 0) throw Err(27138, "The input parameter '@project_stream' cannot be null or empty.");
            IspacProject p;
            try { p = IspacProject.Read(bytes); }
            catch (Exception e) when (!(e is TsqlError))
            { throw Err(27203, "Failed to deploy project. The project file is not valid: " + e.Message); }
            if (!p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                throw Err(27118, $"The project name '{name}' does not match the name of the project in the deployment file, '{p.Name}'.");
            var now = cx.Now;
            long op = cx.Insert($"INSERT INTO {cx.T("internal.operations")} (operation_type, created_time, object_type, object_name, status, start_time, caller_sid, " +
                                "caller_name, process_id, server_name, machine_name) VALUES (101, $p0, 20, $p1, 2, $p0, $p2, $p3, $p4, $p5, $p6)",
                now, name, cx.Sid, cx.Login, System.Environment.ProcessId, cx.St.ServerName, System.Environment.MachineName);
            var existing = cx.Query($"SELECT project_id, object_version_lsn FROM {cx.T("internal.projects")} WHERE folder_id = $p0 AND name = $p1", folder, name);
            long projectId;
            long? prevLsn = null;
            if (existing.Count > 0) { projectId = (long)existing[0][0]; prevLsn = existing[0][1] as long?; }
            else projectId = cx.Insert($"INSERT INTO {cx.T("internal.projects")} (folder_id, name, created_time) VALUES ($p0, $p1, $p2)", folder, name, now);
            long lsn = cx.Insert($"INSERT INTO {cx.T("internal.object_versions")} (object_id, object_type, object_name, description, created_by, created_time, object_data, object_status) " +
                                 "VALUES ($p0, 20, $p1, $p2, $p3, $p4, $p5, 'C')", projectId, name, p.Description, cx.Login, now, bytes);
            cx.Exec($"UPDATE {cx.T("internal.projects")} SET description = $p0, project_format_version = $p1, deployed_by_sid = $p2, deployed_by_name = $p3, " +
                    "last_deployed_time = $p4, object_version_lsn = $p5, validation_status = 'N', last_validation_time = NULL WHERE project_id = $p6",
                p.Description, p.FormatVersion, cx.Sid, cx.Login, now, lsn, projectId);
            foreach (var pk in p.Packages)
                cx.Exec($"INSERT INTO {cx.T("internal.packages")} (project_version_lsn, name, package_guid, description, package_format_version, version_major, version_minor, " +
                        "version_build, version_comments, version_guid, project_id, entry_point, validation_status) VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8, $p9, $p10, $p11, 'N')",
                    lsn, pk.Name, pk.PackageGuid, pk.Description, pk.FormatVersion, pk.VersionMajor, pk.VersionMinor, pk.VersionBuild, pk.VersionComments,
                    pk.VersionGuid, projectId, pk.EntryPoint);

            // Values set on the server (literals and references) stay with a parameter of the same name and type across a redeploy.
            var kept = new Dictionary<string, object[]>(StringComparer.OrdinalIgnoreCase);
            if (prevLsn != null)
                foreach (var r in cx.Query($"SELECT object_type, object_name, parameter_name, parameter_data_type, default_value, sensitive_default_value, value_type, " +
                                           $"referenced_variable_name FROM {cx.T("internal.object_parameters")} WHERE project_id = $p0 AND project_version_lsn = $p1 AND value_set = 1",
                                           projectId, prevLsn))
                    kept[r[0] + "|" + r[1] + "|" + r[2]] = r;
            foreach (var prm in p.Params)
            {
                var b = SsisTypes.Base(prm.DataType);
                object design = prm.Value;
                object designStore = prm.Sensitive || design == null ? null : Conv.EncodeVariant(design);
                object sensitiveStore = prm.Sensitive && design != null ? Protect(ProjectKey(projectId), design) : null;
                object def = designStore, sdef = sensitiveStore, refName = null;
                string valueType = "V";
                int valueSet = 0;
                if (kept.TryGetValue(prm.ObjectType + "|" + prm.ObjectName + "|" + prm.Name, out var old) && string.Equals((string)old[3], prm.DataType, StringComparison.OrdinalIgnoreCase))
                {
                    def = old[4]; sdef = old[5]; valueType = (string)old[6] ?? "V"; refName = old[7]; valueSet = 1;
                }
                cx.Exec($"INSERT INTO {cx.T("internal.object_parameters")} (project_id, project_version_lsn, object_type, object_name, parameter_name, parameter_data_type, " +
                        "required, sensitive, description, design_default_value, default_value, sensitive_default_value, base_data_type, value_type, value_set, " +
                        "referenced_variable_name, validation_status) VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7, $p8, $p9, $p10, $p11, $p12, $p13, $p14, $p15, 'N')",
                    projectId, lsn, prm.ObjectType, prm.ObjectName, prm.Name, prm.DataType, prm.Required, prm.Sensitive, prm.Description ?? "",
                    designStore, def, sdef, b?.Name ?? "nvarchar", valueType, valueSet, refName);
            }
            cx.Exec($"UPDATE {cx.T("internal.operations")} SET object_id = $p0, status = 7, end_time = $p1 WHERE operation_id = $p2", projectId, cx.Now, op);
            a["@operation_id"] = op;
            return 0;
        }

        static int DeleteProject(ProcContext cx, Dictionary<string, object> a)
        {
            var (id, _) = Project(cx, S(a, "@folder_name"), S(a, "@project_name"));
            foreach (var t in new[] { "internal.object_parameters", "internal.packages", "internal.environment_references", "internal.projects" })
                cx.Exec($"DELETE FROM {cx.T(t)} WHERE project_id = $p0", id);
            cx.Exec($"DELETE FROM {cx.T("internal.object_versions")} WHERE object_id = $p0 AND object_type = 20", id);
            return 0;
        }

        static void StreamResult(ProcContext cx, object bytes)
        {
            var rs = new ResultSet();
            rs.Columns.Add(new Column("project_stream", SqlType.VarBinary, -1));
            rs.Rows.Add(new[] { bytes });
            cx.Runner.Sink.Rows(rs);
        }

        static int GetProject(ProcContext cx, Dictionary<string, object> a)
        {
            var (id, lsn) = Project(cx, S(a, "@folder_name"), S(a, "@project_name"));
            StreamResult(cx, cx.Scalar($"SELECT object_data FROM {cx.T("internal.object_versions")} WHERE object_version_lsn = $p0 AND object_id = $p1", lsn, id));
            return 0;
        }

        static int GetProjectInternal(ProcContext cx, Dictionary<string, object> a)
        {
            var r = cx.Query($"SELECT ov.object_data FROM {cx.T("internal.object_versions")} ov JOIN {cx.T("internal.projects")} p ON p.project_id = ov.object_id " +
                             "WHERE ov.object_version_lsn = $p0 AND ov.object_id = $p1 AND ov.object_type = 20 AND p.name = $p2", a["@project_version_lsn"], a["@project_id"], a["@project_name"]);
            if (r.Count == 0)
                throw Err(27109, $"The project '{a["@project_name"]}' does not exist or you have not been granted the appropriate permissions to access it.");
            StreamResult(cx, r[0][0]);
            return 0;
        }

        // ---------------- environments ----------------

        static int CreateEnvironment(ProcContext cx, Dictionary<string, object> a)
        {
            Required(a, "@environment_name");
            long f = Folder(cx, S(a, "@folder_name"));
            string name = S(a, "@environment_name");
            if (cx.Scalar($"SELECT 1 FROM {cx.T("internal.environments")} WHERE folder_id = $p0 AND environment_name = $p1", f, name) != null)
                throw Err(27154, $"The environment '{name}' already exists or you have not been granted the appropriate permissions to create it.");
            cx.Exec($"INSERT INTO {cx.T("internal.environments")} (environment_name, folder_id, description, created_by_sid, created_by_name, created_time) VALUES ($p0, $p1, $p2, $p3, $p4, $p5)",
                name, f, a["@environment_description"], cx.Sid, cx.Login, cx.Now);
            return 0;
        }

        static int DeleteEnvironment(ProcContext cx, Dictionary<string, object> a)
        {
            long e = Environment(cx, S(a, "@folder_name"), S(a, "@environment_name"));
            cx.Exec($"DELETE FROM {cx.T("internal.environment_variables")} WHERE environment_id = $p0", e);
            cx.Exec($"DELETE FROM {cx.T("internal.environments")} WHERE environment_id = $p0", e);
            return 0;
        }

        static int CreateEnvironmentVariable(ProcContext cx, Dictionary<string, object> a)
        {
            Required(a, "@variable_name", "@data_type");
            long e = Environment(cx, S(a, "@folder_name"), S(a, "@environment_name"));
            string name = S(a, "@variable_name");
            string type = EnvTypes.FirstOrDefault(t => t.Equals(S(a, "@data_type").Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw Err(27159, $"The data type '{S(a, "@data_type")}' of the environment variable '{name}' is not supported.");
            if (cx.Scalar($"SELECT 1 FROM {cx.T("internal.environment_variables")} WHERE environment_id = $p0 AND name = $p1", e, name) != null)
                throw Err(27158, $"The environment variable '{name}' already exists or you have not been granted the appropriate permissions to create it.");
            bool sensitive = a["@sensitive"] is bool sb && sb;
            object v = ToType(a["@value"], type, type);
            cx.Exec($"INSERT INTO {cx.T("internal.environment_variables")} (environment_id, name, description, type, sensitive, value, sensitive_value, base_data_type) " +
                    "VALUES ($p0, $p1, $p2, $p3, $p4, $p5, $p6, $p7)",
                e, name, a["@description"], type, sensitive, sensitive || v == null ? null : Conv.EncodeVariant(v),
                sensitive && v != null ? Protect(EnvKey(e), v) : null, SsisTypes.Base(type).Value.Name);
            return 0;
        }

        static int DeleteEnvironmentVariable(ProcContext cx, Dictionary<string, object> a)
        {
            long e = Environment(cx, S(a, "@folder_name"), S(a, "@environment_name"));
            var v = Variable(cx, e, S(a, "@variable_name"));
            cx.Exec($"DELETE FROM {cx.T("internal.environment_variables")} WHERE variable_id = $p0", v.Id);
            return 0;
        }

        static void StoreVariable(ProcContext cx, long env, long id, bool sensitive, object v) =>
            cx.Exec($"UPDATE {cx.T("internal.environment_variables")} SET sensitive = $p0, value = $p1, sensitive_value = $p2 WHERE variable_id = $p3",
                sensitive, sensitive || v == null ? null : Conv.EncodeVariant(v), sensitive && v != null ? Protect(EnvKey(env), v) : null, id);

        static int SetEnvironmentVariableValue(ProcContext cx, Dictionary<string, object> a)
        {
            long e = Environment(cx, S(a, "@folder_name"), S(a, "@environment_name"));
            var v = Variable(cx, e, S(a, "@variable_name"));
            StoreVariable(cx, e, v.Id, v.Sensitive, ToType(a["@value"], v.Type, v.Type));
            return 0;
        }

        static int SetEnvironmentVariableProtection(ProcContext cx, Dictionary<string, object> a)
        {
            long e = Environment(cx, S(a, "@folder_name"), S(a, "@environment_name"));
            var v = Variable(cx, e, S(a, "@variable_name"));
            StoreVariable(cx, e, v.Id, a["@sensitive"] is bool b && b, v.Value);
            return 0;
        }

        static int SetEnvironmentVariableProperty(ProcContext cx, Dictionary<string, object> a)
        {
            long e = Environment(cx, S(a, "@folder_name"), S(a, "@environment_name"));
            var v = Variable(cx, e, S(a, "@variable_name"));
            string prop = S(a, "@property_name")?.Trim();
            if (!"DESCRIPTION".Equals(prop, StringComparison.OrdinalIgnoreCase))
                throw Err(27102, $"The property '{prop}' does not exist or cannot be set for an environment variable.");
            cx.Exec($"UPDATE {cx.T("internal.environment_variables")} SET description = $p0 WHERE variable_id = $p1", Conv.To(a["@property_value"], TType.NVarCharMax, Desc), v.Id);
            return 0;
        }

        // ---------------- references and parameter values ----------------

        static int CreateEnvironmentReference(ProcContext cx, Dictionary<string, object> a)
        {
            Required(a, "@environment_name", "@reference_type");
            var (pid, _) = Project(cx, S(a, "@folder_name"), S(a, "@project_name"));
            string type = S(a, "@reference_type").ToUpperInvariant(), envFolder = S(a, "@environment_folder_name"), env = S(a, "@environment_name");
            if (type == "R" && envFolder != null)
                throw Err(27101, "The environment folder name must be NULL for a relative reference (reference type 'R').");
            if (type == "A" && string.IsNullOrEmpty(envFolder))
                throw Err(27101, "The environment folder name must be given for an absolute reference (reference type 'A').");
            if (type != "A" && type != "R") throw Err(27101, $"The reference type '{type}' is not valid. It must be 'A' or 'R'.");
            if (cx.Scalar($"SELECT 1 FROM {cx.T("internal.environment_references")} WHERE project_id = $p0 AND environment_name = $p1 AND reference_type = $p2 AND " +
                          "coalesce(environment_folder_name, '') = coalesce($p3, '')", pid, env, type, envFolder) != null)
                throw Err(27194, $"The environment reference to '{env}' already exists for project '{S(a, "@project_name")}'.");
            a["@reference_id"] = cx.Insert($"INSERT INTO {cx.T("internal.environment_references")} (project_id, reference_type, environment_folder_name, environment_name, validation_status) " +
                                           "VALUES ($p0, $p1, $p2, $p3, 'N')", pid, type, envFolder, env);
            return 0;
        }

        static int DeleteEnvironmentReference(ProcContext cx, Dictionary<string, object> a)
        {
            if (cx.Exec($"DELETE FROM {cx.T("internal.environment_references")} WHERE reference_id = $p0", a["@reference_id"]) == 0)
                throw Err(27208, $"The environment reference '{a["@reference_id"]}' does not exist or you have not been granted the appropriate permissions to access it.");
            return 0;
        }

        static (long Id, long ProjectId, string DataType, bool Sensitive) Parameter(ProcContext cx, Dictionary<string, object> a)
        {
            short type = a["@object_type"] is short t ? t : (short)0;
            if (type != 20 && type != 30) throw Err(27101, $"The object type '{a["@object_type"]}' is not valid. It must be 20 (project) or 30 (package).");
            var (pid, lsn) = Project(cx, S(a, "@folder_name"), S(a, "@project_name"));
            string obj = S(a, "@object_name") ?? (type == 20 ? S(a, "@project_name") : null);
            string name = S(a, "@parameter_name");
            var r = cx.Query($"SELECT parameter_id, parameter_data_type, sensitive FROM {cx.T("internal.object_parameters")} WHERE project_id = $p0 AND project_version_lsn = $p1 " +
                             "AND object_type = $p2 AND object_name = $p3 AND parameter_name = $p4", pid, lsn, type, obj, name);
            if (r.Count == 0) throw Err(27106, $"The parameter '{name}' does not exist or you do not have sufficient permissions.");
            return ((long)r[0][0], pid, (string)r[0][1], L(r[0][2]) != 0);
        }

        static int SetObjectParameterValue(ProcContext cx, Dictionary<string, object> a)
        {
            var p = Parameter(cx, a);
            string vt = (S(a, "@value_type") ?? "V").ToUpperInvariant();
            object value = a["@parameter_value"];
            if (vt == "R")
            {
                if (!(value is string rn) || rn.Length == 0) throw Err(27138, "The input parameter '@parameter_value' must name an environment variable when @value_type is 'R'.");
                cx.Exec($"UPDATE {cx.T("internal.object_parameters")} SET value_type = 'R', value_set = 1, referenced_variable_name = $p0 WHERE parameter_id = $p1", rn, p.Id);
                return 0;
            }
            if (vt != "V") throw Err(27101, $"The value type '{vt}' is not valid. It must be 'V' or 'R'.");
            object v = ToType(value, p.DataType, S(a, "@parameter_name"));
            cx.Exec($"UPDATE {cx.T("internal.object_parameters")} SET value_type = 'V', value_set = 1, referenced_variable_name = NULL, default_value = $p0, " +
                    "sensitive_default_value = $p1 WHERE parameter_id = $p2",
                p.Sensitive || v == null ? null : Conv.EncodeVariant(v), p.Sensitive && v != null ? Protect(ProjectKey(p.ProjectId), v) : null, p.Id);
            return 0;
        }

        static int ClearObjectParameterValue(ProcContext cx, Dictionary<string, object> a)
        {
            var p = Parameter(cx, a);
            cx.Exec($"UPDATE {cx.T("internal.object_parameters")} SET value_type = 'V', value_set = 0, referenced_variable_name = NULL, default_value = design_default_value, " +
                    "sensitive_default_value = NULL WHERE parameter_id = $p0", p.Id);
            return 0;
        }

        // ---------------- catalog properties ----------------

        static int ConfigureCatalog(ProcContext cx, Dictionary<string, object> a)
        {
            Required(a, "@property_name");
            string name = S(a, "@property_name").Trim(), value = S(a, "@property_value")?.Trim() ?? "";
            var cur = cx.Query($"SELECT property_name FROM {cx.T("internal.catalog_properties")} WHERE property_name = $p0", name);
            if (cur.Count == 0) throw Err(27102, $"The property '{name}' does not exist.");
            name = (string)cur[0][0];
            TsqlError Bad() => Err(27101, $"The value '{value}' is not valid for the catalog property '{name}'.");
            bool Int(int min, int max) => int.TryParse(value, out int i) && i >= min && i <= max;
            switch (name.ToUpperInvariant())
            {
                case "SCHEMA_BUILD": case "SCHEMA_VERSION": case "IS_SCALEOUT_ENABLED":
                    throw Err(27102, $"The catalog property '{name}' cannot be changed.");
                case "ENCRYPTION_ALGORITHM":
                    if (!new[] { "DES", "TRIPLE_DES", "TRIPLE_DES_3KEY", "DESX", "AES_128", "AES_192", "AES_256" }.Contains(value.ToUpperInvariant())) throw Bad();
                    // This stub refuses every valid algorithm, because it never checks the
                    // database's user mode; SQL Server makes the change when the database is in
                    // single-user mode.
                    throw Err(27165, "The database must be in single-user mode to change the ENCRYPTION_ALGORITHM catalog property.");
                case "OPERATION_CLEANUP_ENABLED": case "VERSION_CLEANUP_ENABLED":
                    if (!value.Equals("TRUE", StringComparison.OrdinalIgnoreCase) && !value.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) throw Bad();
                    value = value.ToUpperInvariant();
                    break;
                case "RETENTION_WINDOW": if (!(value == "-1" || Int(1, int.MaxValue))) throw Bad(); break;
                case "MAX_PROJECT_VERSIONS": case "VALIDATION_TIMEOUT": if (!Int(1, int.MaxValue)) throw Bad(); break;
                case "SERVER_LOGGING_LEVEL": if (!Int(0, 4)) throw Bad(); break;
                case "SERVER_OPERATION_ENCRYPTION_LEVEL": if (!Int(1, 2)) throw Bad(); break;
                case "DEFAULT_EXECUTION_MODE": if (!Int(0, 1)) throw Bad(); break;
            }
            cx.Exec($"UPDATE {cx.T("internal.catalog_properties")} SET property_value = $p0 WHERE property_name = $p1", value, name);
            return 0;
        }
    }
}
