/*
 * Builds throwaway SQLite database files for the tests. Create runs a schema script into a file in
 * the test folder, Execute runs one statement with positional parameters, and Scalar reads a
 * single value back. Every call opens its own connection on the file path and disposes it at the
 * end, so the calls share no connection.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace Parts.Tests
{
    /// <summary>A SQLite file made from a part's shipped schema, for the Oracle stand-in.</summary>
    public static class Database
    {
        public static string Create(TempFolder dir, string schemaFile)
        {
            // Initialises the native SQLite provider before any connection on the new file is
            // opened.
            SQLitePCL.Batteries.Init();
            string path = dir["test.db"];
            Execute(path, File.ReadAllText(schemaFile));
            return path;
        }

        public static void Execute(string path, string sql, params object[] values)
        {
            using (var connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    // Parameters are bound by position: values[0] becomes $1 and values[1] becomes
                    // $2, so the SQL text must use those names. One value may appear several times
                    // in the SQL.
                    command.Parameters.AddWithValue("$" + (i + 1), values[i]);
                }
                command.ExecuteNonQuery();
            }
        }

        public static object Scalar(string path, string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                SqliteCommand command = connection.CreateCommand();
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }
    }
}
