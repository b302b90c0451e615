// Stand-in for System.Data.OleDb with the Microsoft Access engine (ACE OLEDB) off Windows, where
// Mono's OleDbConnection throws NotImplementedException. DatabaseProc.accdb is an SQLite file here
// (made from src/Database/schema.sql) and each statement goes to Mono.Data.Sqlite (Debian
// libmono-sqlite4.0-cil over libsqlite3). Only what SQLControl calls: the connection takes the
// Data Source from the ACE connection string, ? parameters are bound in order, Access's
// "DELETE * FROM" is run as "DELETE FROM", and Fill types the columns as the Access table would:
// INTEGER ids as Int32, BYTE flags as Byte, DATETIME as DateTime (text written in the current
// culture, as Access takes it), other columns as stored.
// Compiled in off Windows only; these types win over the referenced System.Data (CS0436).
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection
    {
        internal readonly SqliteConnection Sqlite;

        public OleDbConnection(string connectionString)
        {
            string dataSource = null;
            foreach (string part in connectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && string.Equals(part.Substring(0, eq).Trim(), "Data Source", StringComparison.OrdinalIgnoreCase))
                    dataSource = part.Substring(eq + 1).Trim();
            }
            if (string.IsNullOrEmpty(dataSource))
                throw new ArgumentException("The connection string has no Data Source.");
            // Access cannot open a file that is not there; SQLite would make an empty one.
            Sqlite = new SqliteConnection("Data Source=" + dataSource + ";FailIfMissing=True");
        }

        public ConnectionState State { get { return Sqlite.State; } }

        public void Open() { Sqlite.Open(); }

        public void Close() { Sqlite.Close(); }
    }

    public class OleDbParameter
    {
        public OleDbParameter(string name, object value)
        {
            ParameterName = name;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public class OleDbCommand
    {
        private static readonly Regex DeleteAll = new Regex(@"^\s*DELETE\s+\*\s+FROM\b", RegexOptions.IgnoreCase);

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public OleDbConnection Connection { get; set; }
        // OLE DB binds by position to the ? markers; the names are not used.
        public List<OleDbParameter> Parameters { get; } = new List<OleDbParameter>();

        internal SqliteCommand ToSqlite()
        {
            var cmd = new SqliteCommand(DeleteAll.Replace(CommandText, "DELETE FROM"), Connection.Sqlite);
            foreach (OleDbParameter p in Parameters)
                cmd.Parameters.Add(new SqliteParameter { Value = p.Value ?? DBNull.Value });
            return cmd;
        }
    }

    public class OleDbDataAdapter
    {
        private readonly OleDbCommand command;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            command = selectCommand;
        }

        /// <summary>
        /// Runs the command and adds its rows to the table; returns the number of rows added
        /// (0 for statements that return no rows).
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            using (SqliteCommand cmd = command.ToSqlite())
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                var types = new Type[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    types[i] = ColumnType(reader.GetDataTypeName(i));
                    if (!dataTable.Columns.Contains(reader.GetName(i)))
                        dataTable.Columns.Add(reader.GetName(i), types[i] ?? typeof(object));
                }

                int count = 0;
                while (reader.Read())
                {
                    DataRow row = dataTable.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = ReadValue(reader, i, types[i]);
                    dataTable.Rows.Add(row);
                    count++;
                }
                return count;
            }
        }

        private static Type ColumnType(string declared)
        {
            declared = (declared ?? "").ToUpperInvariant();
            if (declared == "BYTE" || declared == "TINYINT")
                return typeof(byte);
            if (declared.Contains("INT"))
                return typeof(int);
            if (declared.Contains("DATE") || declared.Contains("TIME"))
                return typeof(DateTime);
            return null;
        }

        private static object ReadValue(SqliteDataReader reader, int i, Type type)
        {
            if (reader.IsDBNull(i))
                return DBNull.Value;
            if (type == typeof(DateTime))
            {
                // Mono.Data.Sqlite reads DATETIME text only in ISO form; the code writes
                // DateTime.ToString() of the current culture.
                return DateTime.Parse(reader.GetString(i), CultureInfo.CurrentCulture);
            }
            object value = reader.GetValue(i);
            return type == null ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}
