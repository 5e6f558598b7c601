/*
 * Runs the built Account_Sync as a child process against a temp folder's HK_Account.db, drives it
 * through forum members written to MySQL, and checks the accounts and output its passes produce.
 * SyncProcess builds the database from HK_Account.sql, then starts the program with redirected
 * input and output. Member rows are written before the pass that must see them. ReadPass consumes
 * standard output in order, so each call returns the next pass. Account reads back one account's
 * columns, and Dispose kills the program and deletes the folder.
 */
namespace Account_Sync.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using System.Threading;
    using Microsoft.Data.Sqlite;
    using MySql.Data.MySqlClient;
    using Xunit;

    /// <summary>
    /// Runs the built program against the forum's core_members and a new HK_Account.db, and reads
    /// what its passes wrote.
    /// </summary>
    public class SyncTests
    {
        [Fact]
        public void PassAddsAnAccountForEachNewMember()
        {
            Member(101, "new member", "salt101", "hash101");
            // This member has no salt or hash, so its account should hold DBNull in both columns.
            Member(102, "member102", null, null);

            using var program = new SyncProcess();
            program.ReadPass();

            // The space in "new member" becomes "_" in sUserID and sUserName. SQLite integers come
            // back as long, hence 0L and 1L.
            Assert.Equal(new object[] { "new_member", "-", "new_member", 0L, 0L, 1L, "salt101", "hash101", 1L, 0L },
                program.Account(101));
            Assert.Equal(new object[] { "member102", "-", "member102", 0L, 0L, 1L, DBNull.Value, DBNull.Value, 1L, 0L },
                program.Account(102));
        }

        [Fact]
        public void NextPassCopiesChangedHashAndSaltAndLeavesTheRestAlone()
        {
            Member(103, "hash member", "salt103", "hash103");
            Member(104, "salt member", "salt104", "hash104");
            Member(105, "same member", null, null);

            using var program = new SyncProcess();
            program.ReadPass();
            // The second REPLACE changes only 103's hash and 104's salt, after the first pass has
            // copied the originals.
            Member(103, "hash member", "salt103", "changed");
            Member(104, "salt member", "changed", "hash104");
            var pass = program.ReadPass();

            // The slice [6..8] takes indexes 6 and 7, sUserPWSalt and sUserPWHash.
            Assert.Equal(new object[] { "salt103", "changed" }, program.Account(103)[6..8]);
            Assert.Equal(new object[] { "changed", "hash104" }, program.Account(104)[6..8]);
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, program.Account(105)[6..8]);
            // The pass output names no member whose salt and hash are unchanged.
            Assert.DoesNotContain("same_member", pass);

            // The timer kept firing; Enter ends the program.
            program.StandardInput.WriteLine();
            Assert.True(program.WaitForExit(10000));
        }

        [Fact]
        public void PassThatFailsClosesItsForumConnection()
        {
            // The account database's folder doesn't exist, so every pass fails after opening the
            // forum's connection.
            using var program = new SyncProcess("Database=missing/HK_Account");
            // Three start lines in a row show that each failing pass writes nothing else to
            // standard output.
            for (var pass = 0; pass < 3; pass++)
            {
                Assert.Equal("Updating accounts...", program.StandardOutput.ReadLine());
            }

            // Only the program's one pooled connection stays open.
            MySqlConnection.ClearAllPools();
            using var connection = new MySqlConnection(Environment.GetEnvironmentVariable("MYSQL_CONNECTION"));
            connection.Open();
            // The count leaves out this query's own connection.
            var command = new MySqlCommand(
                "SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE USER = 'forum_user' AND ID <> CONNECTION_ID()",
                connection);
            // MySQL's COUNT(*) is returned as a long.
            Assert.Equal(1L, command.ExecuteScalar());
        }

        [Fact]
        public void PassThatOutlastsTheIntervalIsNotOverlappedByTheNext()
        {
            Member(106, "slow member", null, null);

            using var program = new SyncProcess();
            using (var database = program.Database())
            {
                // Holding the account database keeps the first pass waiting past the next tick.
                database.Open();
                // The exclusive lock blocks the program's writes until this connection is
                // disposed. Pooling=False makes that dispose actually close it.
                new SqliteCommand("BEGIN EXCLUSIVE", database).ExecuteNonQuery();
                Assert.Equal("Updating accounts...", program.StandardOutput.ReadLine());
                Thread.Sleep(12000);
            }

            // This reads the rest of the first pass, which finishes once the lock is gone.
            var pass = program.ReadPass();
            // A second start line inside this pass would mean a new pass began before the first
            // one ended.
            Assert.DoesNotContain("Updating accounts...", pass);
            Assert.Contains("Added: slow_member.", pass);
        }

        /// <summary>
        /// Writes a forum member, replacing any row left with the same id.
        /// </summary>
        private static void Member(int id, string name, string salt, string hash)
        {
            using var connection = new MySqlConnection(Environment.GetEnvironmentVariable("MYSQL_CONNECTION"));
            connection.Open();
            // REPLACE deletes any row with the same member_id before inserting, so ids can be
            // reused across tests.
            var command = new MySqlCommand(
                "REPLACE INTO core_members (member_id, members_seo_name, members_pass_salt, members_pass_hash) VALUES (@id, @name, @salt, @hash)",
                connection);
            command.Parameters.AddWithValue("@id", id);
            command.Parameters.AddWithValue("@name", name);
            command.Parameters.AddWithValue("@salt", salt);
            command.Parameters.AddWithValue("@hash", hash);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// The built Account_Sync, started in a new folder that holds HK_Account.db made from
        /// stubs/HK_Account.sql.
        /// </summary>
        private sealed class SyncProcess : Process
        {
            /// <summary>
            /// The field initializer runs before the constructor body, so Database() already has a
            /// folder there.
            /// </summary>
            private readonly string folder = Directory.CreateTempSubdirectory("account_sync").FullName;

            public SyncProcess(string sqlConnection = null)
            {
                // The database is built before Start, so the program finds its tables from its
                // first pass.
                using (var connection = Database())
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    // ExecuteNonQuery runs every statement in the script.
                    command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "HK_Account.sql"));
                    command.ExecuteNonQuery();
                }

                StartInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Account_Sync.dll"))
                {
                    WorkingDirectory = folder,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    Environment = { ["SQL_CONNECTION"] = sqlConnection }
                };
                // The program starts at once, and its passes run while the test goes on.
                Start();
            }

            /// <summary>
            /// Reads the output of one pass, up to its "Accounts updated!".
            /// </summary>
            public string ReadPass()
            {
                var pass = new StringBuilder();
                string line;
                // The "Accounts updated!" line is consumed but not included in the result.
                while ((line = StandardOutput.ReadLine()) != "Accounts updated!")
                {
                    // A null line means output ended, that is, the program exited mid-pass.
                    Assert.True(line != null, "The program ended before the pass did:\n" + pass);
                    pass.AppendLine(line);
                }

                return pass.ToString();
            }

            /// <summary>
            /// The account's tUser and tMinorsPlayTime columns that a pass writes.
            /// </summary>
            public object[] Account(int nUserNo)
            {
                using var connection = Database();
                connection.Open();
                var command = connection.CreateCommand();
                // The JOIN returns a row only when the account exists in both tUser and
                // tMinorsPlayTime.
                command.CommandText =
                    "SELECT sUserID, sUserPW, sUserName, bIsBlock, bIsDelete, nAuthID, sUserPWSalt, sUserPWHash, bIsAdult, nPlayTime FROM tUser JOIN tMinorsPlayTime USING (nUserNo) WHERE nUserNo = @nUserNo";
                command.Parameters.AddWithValue("@nUserNo", nUserNo);
                using var reader = command.ExecuteReader();
                Assert.True(reader.Read(), "No account " + nUserNo);
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                return values;
            }

            protected override void Dispose(bool disposing)
            {
                // A still-running program is killed first so it releases the files in the folder.
                if (!HasExited)
                {
                    Kill();
                }

                base.Dispose(disposing);
                // The folder is removed recursively, together with HK_Account.db.
                Directory.Delete(folder, true);
            }

            public SqliteConnection Database()
            {
                return new SqliteConnection("Data Source=" + Path.Combine(folder, "HK_Account.db") + ";Pooling=False");
            }
        }
    }
}
