// Stand-in for System.Data.OracleClient. There is no Oracle server or client here, so this
// hands the SQL to SQLite (Microsoft.Data.Sqlite): "Data Source" names the SQLite file, User Id
// and Password are not passed on. Only the members ValviVia and SyneTor call are here. The SQL
// stays as written; SQLite is given only what it lacks: an Nvl function, ") inner" read as
// ") AS inner", a final "WHERE rownum = 1" read as "LIMIT 1", and commands joining the open
// transaction. Stored procedures are kept in the database, in a table procedures(name, body).
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OracleClient
{
    public enum OracleType
    {
        VarChar,
        Number
    }

    public sealed class OracleConnection : IDisposable
    {
        internal SqliteConnection Inner;
        internal OracleTransaction OpenTransaction;

        static OracleConnection()
        {
            SQLitePCL.Batteries.Init();
        }

        public OracleConnection()
        {
        }

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; set; }

        public ConnectionState State
        {
            get { return Inner == null ? ConnectionState.Closed : Inner.State; }
        }

        public void Open()
        {
            var settings = new DbConnectionStringBuilder();
            settings.ConnectionString = ConnectionString;
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = (string)settings["Data Source"], Mode = SqliteOpenMode.ReadWrite }.ToString());
            Inner.Open();
            Inner.CreateFunction("Nvl", (object value, object otherwise) => value == null || value is DBNull ? otherwise : value);
        }

        public void Close()
        {
            if (Inner != null)
            {
                Inner.Close();
            }
        }

        public void Dispose()
        {
            if (Inner != null)
            {
                Inner.Dispose();
                Inner = null;
            }
        }

        public OracleCommand CreateCommand()
        {
            return new OracleCommand { Connection = this };
        }

        public OracleTransaction BeginTransaction()
        {
            OpenTransaction = new OracleTransaction(this, Inner.BeginTransaction());
            return OpenTransaction;
        }
    }

    public sealed class OracleTransaction
    {
        private readonly OracleConnection connection;
        internal readonly SqliteTransaction Inner;

        internal OracleTransaction(OracleConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        public void Commit()
        {
            Inner.Commit();
            connection.OpenTransaction = null;
        }

        public void Rollback()
        {
            Inner.Rollback();
            connection.OpenTransaction = null;
        }
    }

    public sealed class OracleParameter
    {
        /// <summary>
        /// The type argument is dropped, where the real OracleParameter keeps it as its OracleType
        /// and binds by it; here SQLite binds by the value's own type.
        /// </summary>
        public OracleParameter(string name, OracleType type)
        {
            ParameterName = name;
            Direction = ParameterDirection.Input;
        }

        public string ParameterName { get; set; }
        public ParameterDirection Direction { get; set; }
        public object Value { get; set; }
    }

    public sealed class OracleParameterCollection : List<OracleParameter>
    {
        public new OracleParameter Add(OracleParameter parameter)
        {
            base.Add(parameter);
            return parameter;
        }

        public OracleParameter AddWithValue(string name, object value)
        {
            return Add(new OracleParameter(name, value is string ? OracleType.VarChar : OracleType.Number) { Value = value });
        }
    }

    public sealed class OracleCommand : IDisposable
    {
        private readonly OracleParameterCollection parameters = new OracleParameterCollection();

        public OracleCommand()
        {
            CommandType = CommandType.Text;
        }

        public OracleConnection Connection { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        /// <summary>
        /// Never read: Prepare enlists each command in the connection's open transaction whatever
        /// this holds, whereas the real provider uses this property.
        /// </summary>
        public OracleTransaction Transaction { get; set; }

        public OracleParameterCollection Parameters
        {
            get { return parameters; }
        }

        private SqliteCommand Prepare(string sql)
        {
            SqliteCommand command = Connection.Inner.CreateCommand();
            command.CommandText = sql;
            if (Connection.OpenTransaction != null)
            {
                command.Transaction = Connection.OpenTransaction.Inner;
            }
            foreach (OracleParameter parameter in parameters)
            {
                if (parameter.Direction == ParameterDirection.Input)
                {
                    command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value ?? DBNull.Value);
                }
            }
            return command;
        }

        private string TextForSqlite()
        {
            string sql = Regex.Replace(CommandText, @"\)\s+inner\b", ") AS inner");
            return Regex.Replace(sql, @"\bWHERE\s+rownum\s*=\s*1\s*$", "LIMIT 1", RegexOptions.IgnoreCase);
        }

        private object RunProcedure()
        {
            string body;
            using (SqliteCommand lookup = Prepare("SELECT body FROM procedures WHERE name = $name"))
            {
                lookup.Parameters.Clear();
                lookup.Parameters.AddWithValue("$name", CommandText);
                body = lookup.ExecuteScalar() as string;
            }
            if (body == null)
            {
                // The real provider reports this server error as an OracleException; here it is a
                // plain Exception, so handlers that catch OracleException will not see it.
                throw new Exception("PLS-00201: identifier '" + CommandText + "' must be declared");
            }
            using (SqliteCommand command = Prepare(body))
            {
                object result = command.ExecuteScalar();
                foreach (OracleParameter parameter in parameters)
                {
                    if (parameter.Direction == ParameterDirection.ReturnValue)
                    {
                        parameter.Value = result;
                    }
                }
                return result;
            }
        }

        public int ExecuteNonQuery()
        {
            if (CommandType == CommandType.StoredProcedure)
            {
                RunProcedure();
                return -1;
            }
            using (SqliteCommand command = Prepare(TextForSqlite()))
            {
                return command.ExecuteNonQuery();
            }
        }

        public OracleDataReader ExecuteReader()
        {
            SqliteCommand command = Prepare(TextForSqlite());
            return new OracleDataReader(command, command.ExecuteReader());
        }

        public void Dispose()
        {
        }
    }

    public sealed class OracleDataReader : IDisposable
    {
        private readonly SqliteCommand command;
        private readonly SqliteDataReader inner;

        internal OracleDataReader(SqliteCommand command, SqliteDataReader inner)
        {
            this.command = command;
            this.inner = inner;
        }

        public bool HasRows
        {
            get { return inner.HasRows; }
        }

        public bool Read()
        {
            return inner.Read();
        }

        public bool IsDBNull(int i)
        {
            return inner.IsDBNull(i);
        }

        public string GetString(int i)
        {
            return inner.GetString(i);
        }

        public double GetDouble(int i)
        {
            return inner.GetDouble(i);
        }

        public DateTime GetDateTime(int i)
        {
            return inner.GetDateTime(i);
        }

        public OracleBinary GetOracleBinary(int i)
        {
            // A null column makes this cast throw, where the real reader returns
            // OracleBinary.Null.
            return new OracleBinary((byte[])inner.GetValue(i));
        }

        public void Close()
        {
            inner.Close();
        }

        public void Dispose()
        {
            inner.Dispose();
            command.Dispose();
        }
    }

    public struct OracleBinary
    {
        private readonly byte[] value;

        public OracleBinary(byte[] value)
        {
            this.value = value;
        }

        public byte[] Value
        {
            get { return value; }
        }

        public int Length
        {
            get { return value.Length; }
        }
    }
}
