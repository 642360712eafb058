// Stand-in for the Oracle client (Oracle.ManagedDataAccess.Client), not Oracle's library: only the
// members that DB_Ora calls, handed on to PostgreSQL through Npgsql. HOST, PORT and SID of the
// connect descriptor and its User Id and Password become the PostgreSQL host, port, database, user
// and password; SQL text and ":name" parameters pass on unchanged.
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection
    {
        internal readonly NpgsqlConnection Postgres = new NpgsqlConnection();
        internal OracleDataReader LastReader;

        public string ConnectionString { get; set; }

        public ConnectionState State => Postgres.State;

        public void Open()
        {
            Postgres.ConnectionString = new NpgsqlConnectionStringBuilder
            {
                Host = Part(@"\(HOST=([^)]*)\)"),
                Port = int.Parse(Part(@"\(PORT=([^)]*)\)")),
                Database = Part(@"\(SID=([^)]*)\)"),
                Username = Part("User Id=([^;]*)"),
                Password = Part("Password=([^;]*)")
            }.ConnectionString;
            Postgres.Open();
        }

        public void Close() => Postgres.Close();

        string Part(string pattern) => Regex.Match(ConnectionString, pattern, RegexOptions.IgnoreCase).Groups[1].Value;
    }

    public class OracleCommand
    {
        public OracleConnection Connection { get; set; }
        public OracleParameterCollection Parameters { get; } = new OracleParameterCollection();
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }

        public OracleDataReader ExecuteReader()
        {
            var command = new NpgsqlCommand(CommandText, Connection?.Postgres) { CommandType = CommandType };
            foreach (var parameter in Parameters.Items)
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
            // Oracle lets a new command run beside a reader left open; PostgreSQL does not, so the
            // connection's previous reader is closed first.
            Connection?.LastReader?.Close();
            var reader = new OracleDataReader(command.ExecuteReader());
            Connection.LastReader = reader;
            return reader;
        }
    }

    public class OracleParameterCollection
    {
        internal readonly List<KeyValuePair<string, object>> Items = new List<KeyValuePair<string, object>>();

        public void Add(string name, object value) => Items.Add(new KeyValuePair<string, object>(name, value));

        public void Clear() => Items.Clear();
    }

    public class OracleDataReader
    {
        readonly NpgsqlDataReader _reader;

        internal OracleDataReader(NpgsqlDataReader reader) { _reader = reader; }

        public bool HasRows => _reader.HasRows;
        public bool Read() => _reader.Read();
        public object GetValue(int i) => _reader.GetValue(i);
        public void Close() => _reader.Close();
    }
}
