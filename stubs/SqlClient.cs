// Stand-in for SQL Server's client, which can't be had here: hands SqlConnection and SqlCommand on to SQLite.
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection
    {
        internal SqliteConnection Inner;

        public SqlConnection(string connectionString)
        {
            Inner = new SqliteConnection(connectionString);
        }

        public void Open()
        {
            Inner.Open();
        }

        public void Close()
        {
            Inner.Close();
        }
    }

    public class SqlCommand
    {
        private SqliteCommand inner;

        public SqlCommand(string sql, SqlConnection conn)
        {
            // Rewrites SCOPE_IDENTITY() to SQLite's last_insert_rowid(). The real SqlCommand sends
            // the text unchanged.
            inner = new SqliteCommand(sql.Replace("SCOPE_IDENTITY()", "last_insert_rowid()"), conn.Inner);
        }

        public SqliteParameterCollection Parameters
        {
            get { return inner.Parameters; }
        }

        public object ExecuteScalar()
        {
            return inner.ExecuteScalar();
        }

        public int ExecuteNonQuery()
        {
            return inner.ExecuteNonQuery();
        }

        public IDataReader ExecuteReader()
        {
            return inner.ExecuteReader();
        }
    }
}
