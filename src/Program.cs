/*
 * Copies forum members from a MySQL table into a SQL Server account database every ten seconds,
 * until Enter is pressed. Each timer tick runs one pass under a lock. A pass reads every forum
 * member and looks the name up in tUser. A missing name gets a tUser row and a tMinorsPlayTime row
 * inside one transaction. A name that is already there gets its password hash and salt overwritten
 * whenever they differ from the forum's values.
 */
namespace Account_Sync
{
    using System;
    using System.Data.SqlClient;
    using System.Timers;
    using MySql.Data.MySqlClient;

    internal class Program
    {
        /// <summary>
        /// Held for a whole pass, so a pass that outlasts the ten seconds makes the next one wait
        /// instead of both finding the same member missing and inserting it twice.
        /// </summary>
        private static readonly System.Threading.Lock PassLock = new System.Threading.Lock();

        private static void Main(string[] args)
        {
            Console.Title = "Alrotor :: Forum Sync :: Belrarex 2016";

            // AutoReset makes the timer fire again after each tick instead of only once.
            var invokeTimer = new Timer
            {
                AutoReset = true
            };
            invokeTimer.Elapsed += UpdateTimer_Elapsed;
            // The interval is in milliseconds, so a pass starts every 10 seconds.
            invokeTimer.Interval = 10000;
            invokeTimer.Start();

            // Main has no other work and would return at once, ending the process. Blocking here
            // keeps the timer alive, and pressing Enter stops syncing.
            Console.ReadLine();
        }

        private static void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The scope is disposed when the method exits, so the lock is released even when a
            // pass throws.
            using var pass = PassLock.EnterScope();
            Console.WriteLine("Updating accounts...");

            // MYSQL_CONNECTION and SQL_CONNECTION point a site at its own servers; unset, the
            // strings written here are used. Both are disposed also when the pass throws (a
            // database down), since the timer swallows the exception and the next pass opens new
            // ones.
            using var mysqlConnection =
                new MySqlConnection(Environment.GetEnvironmentVariable("MYSQL_CONNECTION") ??
                    "Server=203.0.113.10;Database=forum_db;Uid=forum_user;Pwd=<mysql-password>;port=3306;");
            using var sqlConnection =
                new SqlConnection(Environment.GetEnvironmentVariable("SQL_CONNECTION") ??
                    "Server=.\\SQLEXPRESS;Database=HK_Account;Uid=sa;Password=<sql-password>");

            mysqlConnection.Open();
            sqlConnection.Open();

            var mysqlCommand = mysqlConnection.CreateCommand();
            var sqlCommand = sqlConnection.CreateCommand();

            // Every forum member is read on every pass. The row count alone sets the cost of a
            // pass.
            mysqlCommand.CommandText = "SELECT * FROM core_members";

            var mysqlreader = mysqlCommand.ExecuteReader();

            while (mysqlreader.Read())
            {
                // The one command object is reused for the lookup, inserts and updates, so its
                // parameters must be cleared before each new statement.
                sqlCommand.Parameters.Clear();
                sqlCommand.CommandText =
                    "SELECT TOP 1 sUserID, sUserPW, sUserPWSalt, sUserPWHash FROM tUser WHERE sUserID = @sUserID";
                // The account ID is the forum name with spaces turned into underscores, so "big
                // bear" is looked up as "big_bear". Inserts and updates use the same rule, so the
                // next pass finds the rows this one wrote.
                sqlCommand.Parameters.AddWithValue("@sUserID", mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));

                var sqlReader = sqlCommand.ExecuteReader();
                // TOP 1 gives at most one row, and HasRows below tells whether one was found.
                sqlReader.Read();

                if (!sqlReader.HasRows)
                {
                    try
                    {
                        Console.WriteLine("Adding: {0}.", mysqlreader["members_seo_name"]);
                        // SQL Server allows only one open reader per connection here. The lookup
                        // reader must be closed before the insert runs on the same connection.
                        sqlReader.Close();
                        // Both rows or neither: an account without its play-time row would be
                        // found by later passes and never completed.
                        using var transaction = sqlConnection.BeginTransaction();
                        sqlCommand.Transaction = transaction;

                        sqlCommand.Parameters.Clear();
                        sqlCommand.CommandText =
                            "INSERT INTO tUser(nUserNo, sUserID, sUserPW, sUserName, bIsBlock, bIsDelete, nAuthID, sUserIP, dDate, sUserPWSalt, sUserPWHash) VALUES(@nUserNo, @sUserID, @sUserPW, @sUserName, @bIsBlock, @bIsDelete, @nAuthID, @sUserIP, @dDate, @sUserPWSalt, @sUserPWHash)";
                        sqlCommand.Parameters.AddWithValue("@nUserNo", mysqlreader["member_id"]);
                        sqlCommand.Parameters.AddWithValue("@sUserID", mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));
                        // The plain password column only gets a dash. The credentials live in the
                        // salt and hash columns, which are copied from the forum as they are.
                        sqlCommand.Parameters.AddWithValue("@sUserPW", "-");
                        sqlCommand.Parameters.AddWithValue("@sUserName", mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));
                        sqlCommand.Parameters.AddWithValue("@bIsBlock", 0);
                        sqlCommand.Parameters.AddWithValue("@bIsDelete", 0);
                        sqlCommand.Parameters.AddWithValue("@nAuthID", 1);
                        sqlCommand.Parameters.AddWithValue("@sUserIP", "127.0.0.1");
                        // The account date and the logout date use the local clock at insert time.
                        sqlCommand.Parameters.AddWithValue("@dDate", DateTime.Now);
                        sqlCommand.Parameters.AddWithValue("@sUserPWSalt", mysqlreader["members_pass_salt"]);
                        sqlCommand.Parameters.AddWithValue("@sUserPWHash", mysqlreader["members_pass_hash"]);

                        sqlCommand.ExecuteNonQuery();

                        sqlCommand.Parameters.Clear();
                        sqlCommand.CommandText =
                            "INSERT INTO tMinorsPlayTime(nUserNo, bIsAdult, nPlayTime, dLogoutDate) VALUES(@nUserNo, @bIsAdult, @nPlayTime, @dLogoutDate)";
                        sqlCommand.Parameters.AddWithValue("@nUserNo", mysqlreader["member_id"]);
                        sqlCommand.Parameters.AddWithValue("@bIsAdult", 1);
                        sqlCommand.Parameters.AddWithValue("@nPlayTime", 0);
                        sqlCommand.Parameters.AddWithValue("@dLogoutDate", DateTime.Now);

                        sqlCommand.ExecuteNonQuery();
                        transaction.Commit();

                        Console.WriteLine("Added: {0}.", mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));
                    }
                    catch (Exception exception)
                    {
                        // The error is printed and the loop moves on to the next member. The same
                        // member is tried again on the next pass.
                        Console.WriteLine(exception.ToString());
                    }
                }
                else
                {
                    try
                    {
                        // Hash and salt are copied out before any Close, because the salt check
                        // below still needs them after the hash branch has closed the reader.
                        // Convert.ToString turns a database null into an empty string.
                        var sqlHash = Convert.ToString(sqlReader["sUserPWHash"]);
                        var sqlSalt = Convert.ToString(sqlReader["sUserPWSalt"]);

                        // The comparison is ordinal and case-sensitive, so hashes that differ only
                        // in letter case still cause an update.
                        if (Convert.ToString(mysqlreader["members_pass_hash"]) != sqlHash)
                        {
                            Console.WriteLine("Updating password: {0}.",
                                mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));
                            sqlReader.Close();

                            sqlCommand.Parameters.Clear();
                            sqlCommand.CommandText =
                                "UPDATE tUser SET sUserPWHash = @sUserPWHash WHERE sUserID = @sUserID";
                            sqlCommand.Parameters.AddWithValue("@sUserPWHash", mysqlreader["members_pass_hash"]);
                            sqlCommand.Parameters.AddWithValue("@sUserID", mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));
                            sqlCommand.ExecuteNonQuery();


                            Console.WriteLine("Updated password: {0}.",
                                mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));
                        }

                        // This check runs apart from the hash check, so one pass can update both
                        // columns. Closing the reader a second time is allowed.
                        if (Convert.ToString(mysqlreader["members_pass_salt"]) != sqlSalt)
                        {
                            Console.WriteLine("Updating salt: {0}.", mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));

                            sqlReader.Close();

                            sqlCommand.Parameters.Clear();
                            sqlCommand.CommandText =
                                "UPDATE tUser SET sUserPWSalt = @sUserPWSalt WHERE sUserID = @sUserID";
                            sqlCommand.Parameters.AddWithValue("@sUserPWSalt", mysqlreader["members_pass_salt"]);
                            sqlCommand.Parameters.AddWithValue("@sUserID", mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));
                            sqlCommand.ExecuteNonQuery();


                            Console.WriteLine("Updated salt: {0}.", mysqlreader["members_seo_name"].ToString().Replace(" ", "_"));
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine(exception.ToString());
                    }
                }

                try
                {
                    // The reader has to be closed before the next member's lookup calls
                    // ExecuteReader on the same connection. Any error while disposing is ignored.
                    sqlReader.Dispose();
                }
                catch
                {
                }
            }

            // The forum reader is disposed before the commands and connections. The using
            // declarations dispose both connections again when the method returns.
            try { mysqlreader.Dispose(); }
            catch { }

            try { sqlCommand.Dispose(); }
            catch { }

            try { mysqlCommand.Dispose(); }
            catch { }

            try { sqlConnection.Dispose(); }
            catch { }

            try { mysqlConnection.Dispose(); }
            catch { }
            // This message appears only when the loop finishes. A failure to connect or to read
            // the forum table ends the pass before it.
            Console.WriteLine("Accounts updated!");
        }
    }
}
