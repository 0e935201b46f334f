// Part of the SQL Server stand-in: CREATE/DROP TABLE and CREATE SCHEMA for plain databases (e.g. Framework25).
using System;
using System.Collections.Generic;
using System.Linq;

namespace SqlServerStandIn.Sql
{
    static class Ddl
    {
        static (string Alias, string Schema, string Name) Split(Runner r, string[] parts)
        {
            string name = parts[parts.Length - 1];
            // An omitted or empty schema part always means dbo here, whereas SQL Server resolves
            // it to the caller's default schema.
            string schema = parts.Length >= 2 && parts[parts.Length - 2] != "" ? parts[parts.Length - 2] : "dbo";
            string db = parts.Length >= 3 ? parts[parts.Length - 3] : r.State.CurrentDb;
            return (r.State.Alias(db), schema, name);
        }

        public static void CreateTable(Runner r, CreateTableStmt s)
        {
            var st = r.State;
            var (alias, schema, name) = Split(r, s.Name);
            string sa = Translator.Q(alias);
            var schemas = Db.Query(st, $"SELECT name FROM {sa}.\"sys.schemas\" WHERE name = $p0 COLLATE NOCASE", new List<object> { schema });
            if (schemas.Count == 0 || schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                throw new TsqlError(2760, 16, 1, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it.", false, s.Line);
            schema = (string)schemas[0][0];
            string full = schema + "." + name;
            if (Db.Describe(st, alias, full) != null)
                throw new TsqlError(2714, 16, 6, $"There is already an object named '{name}' in the database.", false, s.Line);
            var defs = new List<string>();
            var identity = new List<ColDef>();
            foreach (var c in s.Cols)
            {
                string d = Translator.Q(c.Name) + " ";
                if (c.Identity)
                {
                    if (!c.Type.IsInteger) throw new TsqlError(2749, 16, 2, $"Identity column '{c.Name}' must be of data type int, bigint, smallint, tinyint, or decimal or numeric with a scale of 0, and constrained to be nonnullable.", false, s.Line);
                    if (identity.Count > 0) throw new TsqlError(2744, 16, 2, $"Multiple identity columns specified for table '{name}'. Only one identity column per table is allowed.", false, s.Line);
                    identity.Add(c);
                    // As SQLite's rowid key, the identity column also becomes the unique primary
                    // key, which IDENTITY alone does not make it in SQL Server.
                    d += "INTEGER PRIMARY KEY AUTOINCREMENT";
                }
                else
                {
                    // NOCASE folds only ASCII letters, unlike SQL Server's case-insensitive
                    // collations, which fold other letters too.
                    d += c.Type.Ddl + (c.Type.IsString ? " COLLATE NOCASE" : "") + (c.NotNull || c.PrimaryKey ? " NOT NULL" : "") + (c.PrimaryKey ? " PRIMARY KEY" : "");
                    if (c.Default != null)
                    {
                        var tr = new Translator(r);
                        var f = tr.TE(c.Default, null);
                        if (tr.Params.Count > 0)
                            throw new TsqlError(50000, 16, 1, $"The SQL Server stand-in keeps only constant defaults; the default of column '{c.Name}' is not one.", false, s.Line);
                        d += " DEFAULT (" + Translator.CvSql(f, c.Type).Sql + ")";
                    }
                }
                defs.Add(d);
            }
            if (s.PrimaryKey != null && !(identity.Count == 1 && s.PrimaryKey.Count == 1 && s.PrimaryKey[0].Equals(identity[0].Name, StringComparison.OrdinalIgnoreCase)))
                defs.Add("PRIMARY KEY (" + string.Join(", ", s.PrimaryKey.Select(Translator.Q)) + ")");
            Db.NonQuery(st, $"CREATE TABLE {sa}.{Translator.Q(full)} ({string.Join(", ", defs)})", null);
            foreach (var c in identity)
                Db.NonQuery(st, $"INSERT INTO {sa}.\"sys.coltypes\" (tbl, col, type, is_identity) VALUES ($p0, $p1, $p2, 1)", new List<object> { full, c.Name, c.Type.Name });
        }

        public static void DropTable(Runner r, DropTableStmt s)
        {
            var st = r.State;
            var (alias, schema, name) = Split(r, s.Name);
            var o = Db.Describe(st, alias, schema + "." + name);
            // A view counts as missing here, giving 3701 or a quiet return under IF EXISTS, while
            // SQL Server answers DROP TABLE on a view with error 3705.
            if (o == null || o.IsView)
            {
                if (s.IfExists) return;
                throw new TsqlError(3701, 11, 5, $"Cannot drop the table '{string.Join(".", s.Name)}', because it does not exist or you do not have permission.", false, s.Line);
            }
            string sa = Translator.Q(alias);
            Db.NonQuery(st, "DROP TABLE " + o.Sql, null);
            Db.NonQuery(st, $"DELETE FROM {sa}.\"sys.coltypes\" WHERE tbl = $p0 COLLATE NOCASE", new List<object> { o.Schema + "." + o.Table });
        }

        public static void CreateSchema(Runner r, CreateSchemaStmt s)
        {
            var st = r.State;
            string sa = Translator.Q(st.Alias(st.CurrentDb));
            if (Db.Query(st, $"SELECT 1 FROM {sa}.\"sys.schemas\" WHERE name = $p0 COLLATE NOCASE", new List<object> { s.Name }).Count > 0)
                throw new TsqlError(2714, 16, 6, $"There is already an object named '{s.Name}' in the database.", false, s.Line);
            Db.NonQuery(st, $"INSERT INTO {sa}.\"sys.schemas\" (name, schema_id, principal_id) SELECT $p0, max(schema_id) + 1, 1 FROM {sa}.\"sys.schemas\" WHERE schema_id < 16384",
                new List<object> { s.Name });
        }
    }
}
