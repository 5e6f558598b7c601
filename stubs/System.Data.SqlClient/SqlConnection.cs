// Stand-in for System.Data.SqlClient: SQL Server can't run here, so the connection and its
// commands hand their work to SQLite, in a file in the working folder.
namespace System.Data.SqlClient
{
    using System.Data.Common;
    using System.Text.RegularExpressions;
    using Microsoft.Data.Sqlite;

    /// <summary>
    /// A connection to the SQLite file named by the connection string's Database, plus ".db";
    /// the server, user and password are not used.
    /// </summary>
    public class SqlConnection : SqliteConnection
    {
        public SqlConnection(string connectionString)
            : base("Data Source=" + new DbConnectionStringBuilder { ConnectionString = connectionString }["Database"] + ".db")
        {
        }

        public override SqliteCommand CreateCommand()
        {
            return new SqlCommand { Connection = this, CommandTimeout = DefaultTimeout, Transaction = Transaction };
        }
    }

    /// <summary>
    /// A command that turns T-SQL's "SELECT TOP n ..." into SQLite's "SELECT ... LIMIT n".
    /// </summary>
    public class SqlCommand : SqliteCommand
    {
        /// <summary>
        /// As in SqlClient, a transaction that has been committed or rolled back counts as none.
        /// </summary>
        public override SqliteTransaction Transaction
        {
            get => base.Transaction?.Connection == null ? null : base.Transaction;
            set => base.Transaction = value;
        }

        public override string CommandText
        {
            get => base.CommandText;
            set => base.CommandText = Regex.Replace(value, @"^SELECT TOP (\d+) (.*)$", "SELECT $2 LIMIT $1", RegexOptions.Singleline);
        }
    }
}
