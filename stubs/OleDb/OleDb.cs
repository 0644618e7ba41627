// Stand-in for the Windows-only System.Data.OleDb provider (Jet/ACE behind it): the members MDBQuery calls,
// handed on to SQLite, with a SQLite file playing the Pragma .mdb. On Windows the real package takes its place.
using System.Data.Common;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal readonly SqliteConnection Sqlite;

        public OleDbConnection(string connectionString)
        {
            // Only "Data Source" counts; "Provider" names the Jet/ACE engine this stand-in replaces.
            var oleDb = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = (string)oleDb["Data Source"], Mode = SqliteOpenMode.ReadWrite }.ToString());
        }

        public void Open() => Sqlite.Open();

        public void Close() => Sqlite.Close();
    }

    public class OleDbParameterCollection : List<object>
    {
        // Jet binds "?" placeholders by position, whatever the name.
        public void AddWithValue(string parameterName, object value) => Add(value);
    }

    public class OleDbCommand
    {
        private static readonly Regex Top = new Regex(@"\bSELECT\s+TOP\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private readonly string commandText;
        private readonly OleDbConnection connection;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            commandText = cmdText;
            this.connection = connection;
        }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public int ExecuteNonQuery()
        {
            using var command = ToSqlite();
            return command.ExecuteNonQuery();
        }

        public object? ExecuteScalar()
        {
            using var command = ToSqlite();
            using var reader = command.ExecuteReader();
            return reader.Read() ? ValueOf(reader, 0) : null;
        }

        // Jet's SQL to SQLite's: "SELECT TOP n ..." becomes "SELECT ... LIMIT n" at the end of its (sub)query, and each "?" a numbered parameter.
        internal SqliteCommand ToSqlite()
        {
            string sql = commandText;
            while (Top.IsMatch(sql))
            {
                Match top = Top.Matches(sql)[^1];
                int start = top.Index + top.Length, end = start;
                for (int depth = 0; end < sql.Length && (sql[end] != ')' || depth > 0); end++)
                    depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
                sql = sql[..top.Index] + "SELECT " + sql[start..end].TrimEnd() + " LIMIT " + top.Groups[1].Value + sql[end..];
            }

            var command = connection.Sqlite.CreateCommand();
            int n = 0;
            command.CommandText = Regex.Replace(sql, @"\?", _ => "$p" + n++);
            for (int i = 0; i < Parameters.Count; i++)
                command.Parameters.AddWithValue("$p" + i, Parameters[i]);
            return command;
        }

        // A DATETIME column comes back as a DateTime (stored as text such as 'yyyy-MM-dd HH:mm'), NULL as DBNull.Value.
        internal static object ValueOf(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
                return DBNull.Value;
            return IsDateTime(reader, i) ? DateTime.Parse(reader.GetString(i), CultureInfo.InvariantCulture) : reader.GetValue(i);
        }

        internal static bool IsDateTime(SqliteDataReader reader, int i) => string.Equals(reader.GetDataTypeName(i), "DATETIME", StringComparison.OrdinalIgnoreCase);
    }

    public class OleDbDataAdapter
    {
        private readonly OleDbCommand selectCommand;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            selectCommand = new OleDbCommand(selectCommandText, selectConnection);
        }

        public int Fill(DataSet dataSet, string srcTable)
        {
            using var command = selectCommand.ToSqlite();
            using var reader = command.ExecuteReader();
            DataTable table = dataSet.Tables.Add(srcTable);
            for (int i = 0; i < reader.FieldCount; i++)
                table.Columns.Add(reader.GetName(i), OleDbCommand.IsDateTime(reader, i) ? typeof(DateTime) : typeof(object));
            while (reader.Read())
            {
                DataRow row = table.NewRow();
                for (int i = 0; i < reader.FieldCount; i++)
                    row[i] = OleDbCommand.ValueOf(reader, i);
                table.Rows.Add(row);
            }
            return table.Rows.Count;
        }
    }
}
