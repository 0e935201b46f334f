// Part of the SQL Server stand-in: the schema of every database (sys.*, INFORMATION_SCHEMA.*) and of the SSISDB catalog.
using System.Collections.Generic;
using SqlServerStandIn.Sql;

namespace SqlServerStandIn.Catalog
{
    /// <summary>The schema every database gets (sys.*, INFORMATION_SCHEMA.*) and the SSISDB catalog's internal tables with the
    /// catalog.* views over them. Object "s.n" is kept in SQLite as a table or view named "s.n".</summary>
    static class SsisdbSchema
    {
        /// <summary>The SQL Server version the stand-in reports (SERVERPROPERTY and the catalog's SCHEMA_BUILD).</summary>
        public const string ProductVersion = "15.0.2000.5";

        /// <summary>
        /// SQLite's NOCASE folds only the ASCII letters A to Z, so these columns compare all other
        /// letters case-sensitively, unlike the usual case-insensitive SQL Server collations, which
        /// also fold letters beyond ASCII.
        /// </summary>
        const string S = "nvarchar(128) COLLATE NOCASE";
        const string D = "nvarchar(1024) COLLATE NOCASE";
        const string DTO = "datetimeoffset";

        static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
        static string ColType(string tbl, string col, string type, int identity = 0) =>
            $"INSERT INTO \"sys.coltypes\" (tbl, col, type, is_identity) VALUES ({Lit(tbl)}, {Lit(col)}, {Lit(type)}, {identity})";

        static IEnumerable<string> Table(string name, string idCol, string cols)
        {
            yield return $"CREATE TABLE \"{name}\" ({(idCol != null ? idCol + " INTEGER PRIMARY KEY AUTOINCREMENT, " : "")}{cols})";
            if (idCol != null) yield return ColType(name, idCol, "bigint", 1);
        }

        /// <summary>What every database has: its name, schemas, the column types SQLite cannot keep, and the system views.</summary>
        public static IEnumerable<string> Base(string dbName)
        {
            yield return "CREATE TABLE \"sys.dbinfo\" (name nvarchar(128))";
            yield return "INSERT INTO \"sys.dbinfo\" (name) VALUES (" + Lit(dbName) + ")";
            yield return $"CREATE TABLE \"sys.schemas\" (name {S} PRIMARY KEY, schema_id int, principal_id int)";
            // Only these four schemas are seeded. A SQL Server database also has the fixed-role
            // schemas such as db_owner and db_datareader, so those are absent here from
            // sys.schemas and INFORMATION_SCHEMA.SCHEMATA.
            yield return "INSERT INTO \"sys.schemas\" VALUES ('dbo', 1, 1), ('guest', 2, 2), ('INFORMATION_SCHEMA', 3, 3), ('sys', 4, 4)";
            yield return $"CREATE TABLE \"sys.coltypes\" (tbl nvarchar(256) COLLATE NOCASE, col {S}, type nvarchar(128), is_identity bit, PRIMARY KEY (tbl, col))";
            // object_id here is the table's SQLite root page from sqlite_master, not a SQL Server
            // object id. The view has only five of the columns SQL Server's sys.tables has.
            yield return "CREATE VIEW \"sys.tables\" AS SELECT substr(m.name, instr(m.name, '.') + 1) AS name, m.rootpage AS object_id, s.schema_id AS schema_id, " +
                         "'U' AS type, 'USER_TABLE' AS type_desc FROM sqlite_master m JOIN \"sys.schemas\" s ON s.name = substr(m.name, 1, instr(m.name, '.') - 1) " +
                         "WHERE m.type = 'table' AND s.name NOT IN ('sys', 'INFORMATION_SCHEMA')";
            // SCHEMA_OWNER is always 'dbo' here. SQL Server instead reports each schema's owning
            // principal, for example 'sys' for the sys schema and 'guest' for the guest schema.
            yield return "CREATE VIEW \"INFORMATION_SCHEMA.SCHEMATA\" AS SELECT (SELECT name FROM \"sys.dbinfo\") AS CATALOG_NAME, name AS SCHEMA_NAME, " +
                         "'dbo' AS SCHEMA_OWNER, NULL AS DEFAULT_CHARACTER_SET_CATALOG, NULL AS DEFAULT_CHARACTER_SET_SCHEMA, 'iso_1' AS DEFAULT_CHARACTER_SET_NAME FROM \"sys.schemas\"";
            yield return "CREATE VIEW \"INFORMATION_SCHEMA.TABLES\" AS SELECT (SELECT name FROM \"sys.dbinfo\") AS TABLE_CATALOG, substr(name, 1, instr(name, '.') - 1) AS TABLE_SCHEMA, " +
                         "substr(name, instr(name, '.') + 1) AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM sqlite_master " +
                         "WHERE type IN ('table', 'view') AND instr(name, '.') > 0 AND substr(name, 1, instr(name, '.') - 1) NOT IN ('sys', 'INFORMATION_SCHEMA')";
            // CHECK_OPTION is always 'NONE' here, whereas SQL Server gives 'CASCADE' for a view
            // created WITH CHECK OPTION. VIEW_DEFINITION is the CREATE VIEW text that SQLite keeps
            // in sqlite_master.
            yield return "CREATE VIEW \"INFORMATION_SCHEMA.VIEWS\" AS SELECT (SELECT name FROM \"sys.dbinfo\") AS TABLE_CATALOG, substr(name, 1, instr(name, '.') - 1) AS TABLE_SCHEMA, " +
                         "substr(name, instr(name, '.') + 1) AS TABLE_NAME, sql AS VIEW_DEFINITION, 'NONE' AS CHECK_OPTION, 'NO' AS IS_UPDATABLE FROM sqlite_master " +
                         "WHERE type = 'view' AND substr(name, 1, instr(name, '.') - 1) NOT IN ('sys', 'INFORMATION_SCHEMA')";
            foreach (var (t, c, ty) in new[] {
                ("sys.tables", "name", "sysname"), ("sys.tables", "object_id", "int"), ("sys.tables", "schema_id", "int"), ("sys.tables", "type", "char(2)"),
                ("sys.tables", "type_desc", "nvarchar(60)"),
                ("INFORMATION_SCHEMA.SCHEMATA", "CATALOG_NAME", "sysname"), ("INFORMATION_SCHEMA.SCHEMATA", "SCHEMA_NAME", "sysname"),
                ("INFORMATION_SCHEMA.SCHEMATA", "SCHEMA_OWNER", "sysname"), ("INFORMATION_SCHEMA.SCHEMATA", "DEFAULT_CHARACTER_SET_CATALOG", "sysname"),
                ("INFORMATION_SCHEMA.SCHEMATA", "DEFAULT_CHARACTER_SET_SCHEMA", "sysname"), ("INFORMATION_SCHEMA.SCHEMATA", "DEFAULT_CHARACTER_SET_NAME", "sysname"),
                ("INFORMATION_SCHEMA.TABLES", "TABLE_CATALOG", "nvarchar(128)"), ("INFORMATION_SCHEMA.TABLES", "TABLE_SCHEMA", "sysname"),
                ("INFORMATION_SCHEMA.TABLES", "TABLE_NAME", "sysname"), ("INFORMATION_SCHEMA.TABLES", "TABLE_TYPE", "varchar(10)"),
                ("INFORMATION_SCHEMA.VIEWS", "TABLE_CATALOG", "nvarchar(128)"), ("INFORMATION_SCHEMA.VIEWS", "TABLE_SCHEMA", "sysname"),
                ("INFORMATION_SCHEMA.VIEWS", "TABLE_NAME", "sysname"), ("INFORMATION_SCHEMA.VIEWS", "VIEW_DEFINITION", "nvarchar(4000)"),
                ("INFORMATION_SCHEMA.VIEWS", "CHECK_OPTION", "varchar(7)"), ("INFORMATION_SCHEMA.VIEWS", "IS_UPDATABLE", "varchar(2)") })
                yield return ColType(t, c, ty);
        }

        /// <summary>The SSISDB catalog: internal tables, the catalog views with the columns SSISDB documents, the catalog properties.</summary>
        public static IEnumerable<string> Ssisdb()
        {
            var all = new List<string>
            {
                "INSERT INTO \"sys.schemas\" VALUES ('catalog', 5, 1), ('internal', 6, 1)",
                $"CREATE TABLE \"internal.catalog_properties\" (property_name nvarchar(256) COLLATE NOCASE PRIMARY KEY, property_value nvarchar(256) COLLATE NOCASE)"
            };
            all.AddRange(Table("internal.folders", "folder_id",
                $"name {S} NOT NULL UNIQUE, description {D}, created_by_sid varbinary(85), created_by_name {S}, created_time {DTO}"));
            all.AddRange(Table("internal.projects", "project_id",
                $"folder_id bigint NOT NULL, name {S} NOT NULL, description {D}, project_format_version int, deployed_by_sid varbinary(85), " +
                $"deployed_by_name {S}, last_deployed_time {DTO}, created_time {DTO}, object_version_lsn bigint, validation_status char(1), last_validation_time {DTO}"));
            all.AddRange(Table("internal.object_versions", "object_version_lsn",
                $"object_id bigint NOT NULL, object_type smallint NOT NULL, object_name {S}, description {D}, created_by {S}, created_time {DTO}, " +
                $"restored_by {S}, last_restored_time {DTO}, object_data varbinary(-1), object_status char(1)"));
            all.AddRange(Table("internal.packages", "package_id",
                $"project_version_lsn bigint NOT NULL, name nvarchar(260) COLLATE NOCASE NOT NULL, package_guid uniqueidentifier, description {D}, " +
                $"package_format_version int, version_major int, version_minor int, version_build int, version_comments {D}, version_guid uniqueidentifier, " +
                $"project_id bigint NOT NULL, entry_point bit, validation_status char(1), last_validation_time {DTO}"));
            all.AddRange(Table("internal.object_parameters", "parameter_id",
                $"project_id bigint NOT NULL, project_version_lsn bigint NOT NULL, object_type smallint NOT NULL, object_name nvarchar(260) COLLATE NOCASE NOT NULL, " +
                $"parameter_name {S} NOT NULL, parameter_data_type {S}, required bit, sensitive bit, description {D}, design_default_value sql_variant, " +
                $"default_value sql_variant, sensitive_default_value varbinary(-1), base_data_type {S}, value_type char(1), value_set bit, " +
                $"referenced_variable_name {S}, validation_status char(1), last_validation_time {DTO}"));
            all.AddRange(Table("internal.environments", "environment_id",
                $"environment_name {S} NOT NULL, folder_id bigint NOT NULL, description {D}, created_by_sid varbinary(85), created_by_name {S}, created_time {DTO}"));
            all.AddRange(Table("internal.environment_variables", "variable_id",
                $"environment_id bigint NOT NULL, name {S} NOT NULL, description {D}, type {S}, sensitive bit, value sql_variant, sensitive_value varbinary(-1), base_data_type {S}"));
            all.AddRange(Table("internal.environment_references", "reference_id",
                $"project_id bigint NOT NULL, reference_type char(1), environment_folder_name {S}, environment_name {S}, validation_status char(1), last_validation_time {DTO}"));
            all.AddRange(Table("internal.operations", "operation_id",
                $"operation_type smallint, created_time {DTO}, object_type smallint, object_id bigint, object_name nvarchar(260) COLLATE NOCASE, status int, " +
                $"start_time {DTO}, end_time {DTO}, caller_sid varbinary(85), caller_name {S}, process_id int, stopped_by_sid varbinary(85), stopped_by_name {S}, " +
                $"server_name {S}, machine_name {S}"));
            all.Add($"CREATE TABLE \"internal.validations\" (validation_id bigint PRIMARY KEY, environment_scope char(1), validate_type char(1), folder_name {S}, " +
                    $"project_name {S}, project_lsn bigint, use32bitruntime bit, reference_id bigint)");

            all.Add("CREATE VIEW \"catalog.catalog_properties\" AS SELECT property_name, property_value FROM \"internal.catalog_properties\"");
            all.Add("CREATE VIEW \"catalog.folders\" AS SELECT folder_id, name, description, created_by_sid, created_by_name, created_time FROM \"internal.folders\"");
            all.Add("CREATE VIEW \"catalog.projects\" AS SELECT project_id, folder_id, name, description, project_format_version, deployed_by_sid, deployed_by_name, " +
                    "last_deployed_time, created_time, object_version_lsn, validation_status, last_validation_time FROM \"internal.projects\"");
            all.Add("CREATE VIEW \"catalog.packages\" AS SELECT pk.package_id, pk.name, pk.package_guid, pk.description, pk.package_format_version, pk.version_major, " +
                    "pk.version_minor, pk.version_build, pk.version_comments, pk.version_guid, pk.project_id, pk.entry_point, pk.validation_status, pk.last_validation_time " +
                    "FROM \"internal.packages\" pk JOIN \"internal.projects\" pr ON pr.project_id = pk.project_id AND pr.object_version_lsn = pk.project_version_lsn");
            all.Add("CREATE VIEW \"catalog.object_parameters\" AS SELECT op.parameter_id, op.project_id, op.object_type, op.object_name, op.parameter_name, " +
                    "op.parameter_data_type AS data_type, op.required, op.sensitive, op.description, op.design_default_value, " +
                    "CASE WHEN op.sensitive = 1 THEN NULL ELSE op.default_value END AS default_value, op.value_type, op.value_set, op.referenced_variable_name, " +
                    "op.validation_status, op.last_validation_time " +
                    "FROM \"internal.object_parameters\" op JOIN \"internal.projects\" pr ON pr.project_id = op.project_id AND pr.object_version_lsn = op.project_version_lsn");
            all.Add("CREATE VIEW \"catalog.environments\" AS SELECT environment_id, environment_name AS name, folder_id, description, created_by_sid, created_by_name, " +
                    "created_time FROM \"internal.environments\"");
            all.Add("CREATE VIEW \"catalog.environment_variables\" AS SELECT variable_id, environment_id, name, description, type, sensitive, " +
                    "CASE WHEN sensitive = 1 THEN NULL ELSE value END AS value FROM \"internal.environment_variables\"");
            all.Add("CREATE VIEW \"catalog.environment_references\" AS SELECT reference_id, project_id, reference_type, environment_folder_name, environment_name, " +
                    "validation_status, last_validation_time FROM \"internal.environment_references\"");
            all.Add("CREATE VIEW \"catalog.object_versions\" AS SELECT object_version_lsn, object_id, object_type, object_name, description, created_by, created_time, " +
                    "restored_by, last_restored_time FROM \"internal.object_versions\"");
            all.Add("CREATE VIEW \"catalog.operations\" AS SELECT operation_id, operation_type, created_time, object_type, object_id, object_name, status, start_time, " +
                    "end_time, caller_sid, caller_name, process_id, stopped_by_sid, stopped_by_name, server_name, machine_name FROM \"internal.operations\"");
            all.Add("CREATE VIEW \"catalog.validations\" AS SELECT v.validation_id, v.environment_scope, v.validate_type, v.folder_name, v.project_name, v.project_lsn, " +
                    "v.use32bitruntime, v.reference_id, o.operation_type, o.object_name, o.object_type, o.object_id, o.start_time, o.end_time, o.status, o.caller_sid, " +
                    "o.caller_name, o.process_id, o.stopped_by_sid, o.stopped_by_name, o.server_name, o.machine_name " +
                    "FROM \"internal.validations\" v JOIN \"internal.operations\" o ON o.operation_id = v.validation_id");
            all.Add(ColType("catalog.object_parameters", "default_value", "sql_variant"));
            all.Add(ColType("catalog.environment_variables", "value", "sql_variant"));

            // The catalog's own properties, as a new SQL Server 2019 catalog has them.
            all.Add("INSERT INTO \"internal.catalog_properties\" (property_name, property_value) VALUES " +
                    "('DEFAULT_EXECUTION_MODE', '0'), ('ENCRYPTION_ALGORITHM', 'AES_256'), ('IS_SCALEOUT_ENABLED', 'FALSE'), ('MAX_PROJECT_VERSIONS', '10'), " +
                    "('OPERATION_CLEANUP_ENABLED', 'TRUE'), ('RETENTION_WINDOW', '365'), ('SCHEMA_BUILD', " + Lit(ProductVersion) + "), ('SCHEMA_VERSION', '8'), " +
                    "('SERVER_CUSTOMIZED_LOGGING_LEVEL', ''), ('SERVER_LOGGING_LEVEL', '1'), ('SERVER_OPERATION_ENCRYPTION_LEVEL', '1'), " +
                    "('VALIDATION_TIMEOUT', '1800'), ('VERSION_CLEANUP_ENABLED', 'TRUE')");
            return all;
        }

        /// <summary>Catalog views whose rows are rows of one internal table, so UPDATE/DELETE through them reach that table.</summary>
        public static UpdatableView Updatable(string view)
        {
            switch (view.ToLowerInvariant())
            {
                case "catalog.object_parameters":
                    return new UpdatableView
                    {
                        BaseTable = "internal.object_parameters", Key = "parameter_id",
                        Map = Cols("parameter_id", "project_id", "object_type", "object_name", "parameter_name", "required", "sensitive", "description",
                                   "design_default_value", "value_type", "value_set", "referenced_variable_name", "validation_status", "last_validation_time",
                                   "data_type=parameter_data_type")
                    };
                case "catalog.environment_references":
                    return new UpdatableView
                    {
                        BaseTable = "internal.environment_references", Key = "reference_id",
                        Map = Cols("reference_id", "project_id", "reference_type", "environment_folder_name", "environment_name", "validation_status", "last_validation_time")
                    };
                case "catalog.folders":
                    return new UpdatableView { BaseTable = "internal.folders", Key = "folder_id", Map = Cols("folder_id", "name", "description", "created_by_sid", "created_by_name", "created_time") };
                case "catalog.environments":
                    return new UpdatableView { BaseTable = "internal.environments", Key = "environment_id", Map = Cols("environment_id", "name=environment_name", "folder_id", "description", "created_by_sid", "created_by_name", "created_time") };
                case "catalog.catalog_properties":
                    return new UpdatableView { BaseTable = "internal.catalog_properties", Key = "property_name", Map = Cols("property_name", "property_value") };
            }
            return null;
        }

        static Dictionary<string, string> Cols(params string[] cols)
        {
            var d = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var c in cols)
            {
                int eq = c.IndexOf('=');
                if (eq < 0) d[c] = c; else d[c.Substring(0, eq)] = c.Substring(eq + 1);
            }
            return d;
        }
    }
}
