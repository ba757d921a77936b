// Stand-in for System.Data.SqlClient and SQL Server LocalDB, which no machine here has.
// It hands the program's SQL on to SQLite through Microsoft.Data.Sqlite, so the statements really run.
// The database is a file named after the connection string's Initial Catalog (Organizer.db) in the
// working directory; Organizer.sql, copied beside the program, gives it its tables when a connection opens.
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        private static readonly string Schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Organizer.sql"));

        public SqlConnection(string connectionString)
            : base(Sqlite(new DbConnectionStringBuilder { ConnectionString = connectionString }))
        {
        }

        // Initial Catalog names the file; Pooling=False closes the file with the connection, as it does the server's.
        private static string Sqlite(DbConnectionStringBuilder given) =>
            "Data Source=" + given["Initial Catalog"] + ".db;Pooling=" + given["Pooling"];

        public override void Open()
        {
            base.Open();
            using (SqliteCommand schema = CreateCommand())
            {
                schema.CommandText = Schema;
                schema.ExecuteNonQuery();
            }
        }
    }

    public class SqlCommand : SqliteCommand
    {
        public SqlCommand(string commandText, SqlConnection connection) : base(commandText, connection)
        {
        }

        public new SqlDataReader ExecuteReader() => new SqlDataReader(base.ExecuteReader());
    }

    public class SqlDataReader
    {
        private readonly SqliteDataReader reader;

        internal SqlDataReader(SqliteDataReader reader)
        {
            this.reader = reader;
        }

        public bool HasRows => reader.HasRows;
        public bool Read() => reader.Read();
        public void Close() => reader.Close();
        public int GetInt32(int i) => reader.GetInt32(i);
        public string GetString(int i) => reader.GetString(i);
        public DateTime GetDateTime(int i) => reader.GetDateTime(i);
    }
}
