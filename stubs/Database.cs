// Stand-in for Enterprise Library's Data Access block (Microsoft.Practices.EnterpriseLibrary.Data,
// not served by NuGet here) on top of SQL Server, which can't run here. It keeps the members the
// project calls and hands the work to PostgreSQL through Npgsql; the commands it returns carry
// text that TSqlToPostgres has already rewritten from T-SQL, so callers may run them directly.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        private static readonly object tablesLock = new object();
        private static bool tablesRead;
        private readonly string connectionString;

        public Database(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public DbConnection CreateConnection()
        {
            return new NpgsqlConnection(connectionString);
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            ReadTables();
            return TSqlToPostgres.Command(query);
        }

        /// <summary>
        /// Once: the spelling of the tables' columns, which tsql.sql's event trigger keeps as
        /// their comments, so that SELECT * names them as the CREATE TABLE did.
        /// </summary>
        private void ReadTables()
        {
            lock (tablesLock)
            {
                if (tablesRead)
                    return;
                using (DbConnection conn = CreateConnection())
                {
                    conn.Open();
                    using (var command = new NpgsqlCommand("SELECT c.relname, d.description FROM pg_description d JOIN pg_class c ON c.oid = d.objoid"
                        + " WHERE d.classoid = 'pg_class'::regclass AND d.objsubid > 0", (NpgsqlConnection)conn))
                    using (NpgsqlDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                            TSqlToPostgres.AddColumn(reader.GetString(0), reader.GetString(1));
                }
                tablesRead = true;
            }
        }

        /// <summary>
        /// Runs a PostgreSQL procedure with CALL; Npgsql passes the parameters as named
        /// arguments, so one the caller leaves out takes its default.
        /// </summary>
        public DbCommand GetStoredProcCommand(string storedProcedureName)
        {
            return new NpgsqlCommand(storedProcedureName.ToLowerInvariant()) { CommandType = CommandType.StoredProcedure };
        }

        /// <summary>
        /// Names match the T-SQL placeholders with or without '@' and in any case. The value goes
        /// as untyped text, so PostgreSQL converts it to what the statement needs, as T-SQL does.
        /// </summary>
        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            var parameter = new NpgsqlParameter(name.TrimStart('@').ToLowerInvariant(), NpgsqlDbType.Unknown);
            if (value == null || value == DBNull.Value)
                parameter.Value = DBNull.Value;
            else if (dbType == DbType.Boolean || value is bool)
                parameter.Value = Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "1" : "0";
            else if (value is DateTime time)
                parameter.Value = time.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture);
            else
                parameter.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            command.Parameters.Add(parameter);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            return Run(command, c =>
            {
                var ds = new DataSet();
                new NpgsqlDataAdapter((NpgsqlCommand)c).Fill(ds);
                TSqlToPostgres.SpellColumns(c, ds);
                return ds;
            });
        }

        public int ExecuteNonQuery(DbCommand command)
        {
            return Run(command, c => c.ExecuteNonQuery());
        }

        public object ExecuteScalar(DbCommand command)
        {
            return Run(command, c => c.ExecuteScalar());
        }

        /// <summary>A command with no connection of its own gets one for this call.</summary>
        private T Run<T>(DbCommand command, Func<DbCommand, T> action)
        {
            if (command.Connection != null)
                return action(command);
            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                command.Connection = conn;
                try
                {
                    return action(command);
                }
                finally
                {
                    command.Connection = null;
                }
            }
        }
    }
}
