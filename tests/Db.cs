/*
 * Gives the tests direct PostgreSQL access through DatabaseService.ConnectionString. Reset empties
 * the public schema, Exec and Query run raw SQL, each on its own connection, and Table and
 * Condition build the DataTable and DataSet inputs the data layer takes. The assembly attribute
 * turns off test parallelization because all test classes share one database and reset it.
 */
using System.Data;
using Npgsql;
using Torvoza.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Kingshop.Dal.Tests
{
    /// <summary>Seeds and reads the test database directly, in PostgreSQL.</summary>
    public static class Db
    {
        /// <summary>
        /// Truncates each table in the public schema. RESTART IDENTITY makes serial ids start again
        /// at 1, which tests that expect id 1 rely on, and CASCADE keeps foreign keys from blocking
        /// the truncate.
        /// </summary>
        public static void Reset()
        {
            Exec(@"DO $$ DECLARE t text; BEGIN
                     FOR t IN SELECT tablename FROM pg_tables WHERE schemaname = 'public' LOOP
                       EXECUTE format('TRUNCATE %I RESTART IDENTITY CASCADE', t);
                     END LOOP; END $$");
        }

        public static void Exec(string sql)
        {
            using var conn = new NpgsqlConnection(DatabaseService.ConnectionString);
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            cmd.ExecuteNonQuery();
        }

        public static DataTable Query(string sql)
        {
            using var conn = new NpgsqlConnection(DatabaseService.ConnectionString);
            conn.Open();
            var dt = new DataTable();
            dt.Load(new NpgsqlCommand(sql, conn).ExecuteReader());
            return dt;
        }

        /// <summary>
        /// Returns the first cell of the first row; a query with no rows throws on Rows[0].
        /// </summary>
        public static object Scalar(string sql) => Query(sql).Rows[0][0];

        /// <summary>A DataTable of string columns, one row per value array.</summary>
        public static DataTable Table(string columns, params object[][] rows)
        {
            var dt = new DataTable();
            foreach (string c in columns.Split(','))
                dt.Columns.Add(c.Trim());
            foreach (object[] r in rows)
                dt.Rows.Add(r);
            return dt;
        }

        /// <summary>A find-condition DataSet: rows of (ID, Data).</summary>
        public static DataSet Condition(params string[] idData)
        {
            var ds = new DataSet();
            var dt = Table("ID,Data");
            // Takes arguments as ID, Data pairs, so Condition("KSCustomer_ID","K3") gives one row;
            // the argument count must be even.
            for (int i = 0; i < idData.Length; i += 2)
                dt.Rows.Add(idData[i], idData[i + 1]);
            ds.Tables.Add(dt);
            return ds;
        }
    }
}
