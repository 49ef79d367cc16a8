using Mono.Data.Sqlite;
using MqUtilsNET;

using System;
using System.Collections.Generic;
using System.Data;

namespace CyneZo
{
    /// <summary>
    /// One of the product's databases: a SQLite file. Every call opens its own connection, so a
    /// store can be shared by threads and by the product's programs.
    /// </summary>
    public class VNDataStore
    {
        /// <summary>
        /// The numbers are stored in the field table and passed in URLs. Names that mean the same
        /// store share its number.
        /// </summary>
        public enum DataStoreType
        {
            DsUndefined = 0,
            NOT_EXIST = DsUndefined,
            DATASTORE_DTSDB = 1,
            DATASTORE_WEB = 2,
            cenUsers = 3,
            User = cenUsers,
            Mail = 4
        }

        public enum ProviderTypeEnum
        {
            SQLite = 1
        }

        private const int BUSY_TIMEOUT_MS = 30000;

        public VNDataStore(DataStoreType type, string databaseFile)
        {
            Type = type;
            DatabaseFile = databaseFile;
        }

        public DataStoreType Type { get; }

        public string DatabaseFile { get; }

        public int ProviderType => (int)ProviderTypeEnum.SQLite;

        /// <summary>
        /// Null when the query fails; the error is logged.
        /// </summary>
        public DataSet ExecuteQuery(string sql)
        {
            return Query(sql, null);
        }

        public DataSet ExecuteQuery(SQLStatementBuilder sql)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            return Query(sql.GetSQL(parameters), parameters);
        }

        /// <summary>
        /// The number of rows changed, or -1 when the statement fails; the error is logged.
        /// </summary>
        public int ExecuteNonQuery(string sql)
        {
            return NonQuery(sql, null);
        }

        public int ExecuteNonQuery(SQLStatementBuilder sql)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            return NonQuery(sql.GetSQL(parameters), parameters);
        }

        /// <summary>
        /// The first column of the first row, DBNull when there is none, or null when the query
        /// fails. For an insert it is the new record's ID.
        /// </summary>
        public object ExecuteScalar(string sql)
        {
            return Scalar(sql, null);
        }

        public object ExecuteScalar(SQLStatementBuilder sql)
        {
            var parameters = new List<KeyValuePair<string, object>>();
            return Scalar(sql.GetSQL(parameters), parameters);
        }

        private DataSet Query(string sql, List<KeyValuePair<string, object>> parameters)
        {
            return Run(sql, parameters, "ExecuteQuery", null, command =>
            {
                using (SqliteDataAdapter adapter = new SqliteDataAdapter(command))
                {
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds;
                }
            });
        }

        private int NonQuery(string sql, List<KeyValuePair<string, object>> parameters)
        {
            return Run(sql, parameters, "ExecuteNonQuery", -1, command => command.ExecuteNonQuery());
        }

        private object Scalar(string sql, List<KeyValuePair<string, object>> parameters)
        {
            return Run(sql, parameters, "ExecuteScalar", null, command => command.ExecuteScalar() ?? DBNull.Value);
        }

        /// <summary>
        /// Runs the command on a new connection; on an error it logs and gives onError.
        /// </summary>
        private T Run<T>(string sql, List<KeyValuePair<string, object>> parameters, string method, T onError, Func<SqliteCommand, T> execute)
        {
            try
            {
                using (SqliteConnection connection = Open())
                using (SqliteCommand command = CreateCommand(connection, sql, parameters))
                {
                    return execute(command);
                }
            }
            catch (Exception ex)
            {
                MqEventLog.LogError(ex, "VNDataStore." + method + " failed: " + sql);
                return onError;
            }
        }

        private SqliteConnection Open()
        {
            SqliteConnection connection = new SqliteConnection("Data Source=" + DatabaseFile + ";Version=3;");
            connection.Open();
            using (SqliteCommand pragma = connection.CreateCommand())
            {
                pragma.CommandText = "PRAGMA busy_timeout = " + BUSY_TIMEOUT_MS;
                pragma.ExecuteNonQuery();
            }
            return connection;
        }

        private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, List<KeyValuePair<string, object>> parameters)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            if (parameters != null)
            {
                foreach (var parameter in parameters)
                    command.Parameters.Add(new SqliteParameter(parameter.Key, parameter.Value));
            }
            return command;
        }
    }
}
