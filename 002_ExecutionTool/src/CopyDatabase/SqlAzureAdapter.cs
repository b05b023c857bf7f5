/*
 * Runs SQL commands against a SQL Azure server to copy, rename, delete and inspect databases. Each
 * public method fills a T-SQL template, escaping names with EscapeIdentifier or EscapeLiteral. It
 * then runs the command through ExecuteNonQueryCommand or ExecuteReaderCommand, and both go
 * through ExecuteHelper. ExecuteHelper opens a fresh connection per call, runs a delegate, and
 * either rethrows a failure or passes it to an optional handler. Most commands connect to master;
 * GetDatabaseInfo connects to the database it measures. Copy progress takes two queries: first by
 * name in sys.databases, then by id in sys.dm_database_copies.
 */
namespace ExecutionTool.CopyDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    using ExecutionTool.Common;
    using ExecutionTool.Profile;

    using Microsoft.Practices.EnterpriseLibrary.Logging;
    using Microsoft.Practices.ServiceLocation;

    public class SqlAzureAdapter : ISqlAzureAdapter, IConnectivityTestable<SqlAzureLocation>
    {
        /// <summary>
        /// Placeholders are {0} server name prefix, {1} user, {2} password and {3} database, which
        /// ExecuteHelper passes in that order. The database is chosen per call, so one location can
        /// reach master or a user database.
        /// </summary>
        private const string ConnectionStringTemplate = @"Server=tcp:{0}.database.windows.net,1433;Initial Catalog={3};User ID={1};Password={2};";

        /// <summary>
        /// {0} is the source and {1} the new name, both inside brackets, so each name must have ']'
        /// doubled by EscapeIdentifier first.
        /// </summary>
        private const string CopyDatabaseTemplate = @"CREATE DATABASE [{1}] AS COPY OF [{0}]";

        private const string DeleteDatabaseTemplate = @"drop DATABASE [{0}]";

        /// <summary>
        /// Meant to run inside the measured database: {0} goes into string literals for
        /// DATABASEPROPERTYEX, while sys.dm_db_partition_stats covers only the connected database.
        /// Reserved pages are 8 KB each, so the size in MB is pages * 8 / 1024, stored into an int;
        /// for example, 2560 pages give 20. The last select returns edition, max size in bytes and
        /// actual size in MB.
        /// </summary>
        private const string EditionCapacityInfoTemplate =
            @"declare @edition nvarchar(50)
declare @maxSizeInBytes bigint
declare @actualSizeInMb int
SELECT @edition        = cast(DATABASEPROPERTYEX('{0}', 'Edition') as nvarchar(50))
SELECT @maxSizeInBytes = cast(DATABASEPROPERTYEX('{0}', 'MaxSizeInBytes') as bigint)
select @actualSizeInMb     = sum(reserved_page_count) * 8.0 / 1024 from sys.dm_db_partition_stats
select @edition as Edition, @maxSizeInBytes as MaxSizeInBytes, @actualSizeInMb as ActualSizeInMb";

        private const string MasterDatabaseName = "master";

        private const string RenameDatabaseTemplate = @"ALTER DATABASE [{0}] MODIFY NAME = [{1}]";

        /// <summary>
        /// {0} is a numeric database_id inserted without quotes; its value comes from the first
        /// query in GetCopyDatabaseProgress.
        /// </summary>
        private const string SystemDatabaseCopyViewTemplate = @"select database_id, percent_complete, error_code, error_desc from sys.dm_database_copies where database_id = {0}";

        private const string SystemDatabaseViewAllTemplate = @"select database_id, name, state_desc from sys.databases";

        /// <summary>
        /// {0} sits inside quotes, so callers pass it through EscapeLiteral.
        /// </summary>
        private const string SystemDatabaseViewTemplate = @"select database_id, name, state_desc from sys.databases where name = '{0}'";

        private readonly LogWriter logger;

        /// <summary>
        /// Falls back to the service locator's LogWriter when none is given; the lookup happens
        /// once, here.
        /// </summary>
        public SqlAzureAdapter(LogWriter logger = null)
        {
            this.logger = logger ?? ServiceLocator.Current.GetInstance<LogWriter>();
        }

        public bool DatabaseExists(SqlAzureLocation sourceSqlAzureLocation, string databaseName)
        {
            Helper.LogVerbose(
                this.logger, 
                string.Format("Checking whether database [{0}] on [{1}] exists...", databaseName, sourceSqlAzureLocation.ServerName));

            string commandText = string.Format(SystemDatabaseViewTemplate, EscapeLiteral(databaseName));

            bool result = ExecuteReaderCommand(
                sourceSqlAzureLocation, 
                MasterDatabaseName, 
                commandText, 
                reader =>
                    {
                        // Any row with a matching name counts as existing; the row itself is not
                        // read.
                        if (reader.HasRows)
                        {
                            return true;
                        }

                        return false;
                    });

            Helper.LogVerbose(
                this.logger,
                string.Format(
                    "Checked that database [{0}] on [{1}] {2}...", 
                    databaseName, 
                    sourceSqlAzureLocation.ServerName, 
                    result ? "already exists" : "doesn't exist"));

            return result;
        }

        /// <summary>
        /// Delete a SQL Azure database.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Instance of <see cref="SqlAzureLocation"/>.</param>
        /// <param name="targetDatabaseName">Name of the targe database.</param>
        public void DeleteDatabase(SqlAzureLocation sourceSqlAzureLocation, string targetDatabaseName)
        {
            Helper.LogVerbose(
                this.logger, 
                string.Format(
                    "Deleting database [{0}] on [{1}]...", targetDatabaseName, sourceSqlAzureLocation.ServerName));

            string commandText = string.Format(DeleteDatabaseTemplate, EscapeIdentifier(targetDatabaseName));

            // The handler logs a warning with code 11 and returns 0, so a failed drop does not
            // throw and the completion message below is still logged.
            ExecuteNonQueryCommand(
                sourceSqlAzureLocation, 
                MasterDatabaseName, 
                commandText, 
                ex =>
                    {
                        Helper.LogWarning(
                            this.logger, 
                            string.Format(
                                "Deleting database [{0}] on [{1}] failed. --> {2}", 
                                targetDatabaseName, 
                                sourceSqlAzureLocation.ServerName, 
                                ex), 
                            11);
                        return 0;
                    });

            Helper.LogVerbose(
                this.logger,
                string.Format("Deleted database [{0}] on [{1}].", targetDatabaseName, sourceSqlAzureLocation.ServerName));
        }

        /// <summary>
        /// Get copy database progress.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Instance of <see cref="SqlAzureLocation"/>.</param>
        /// <param name="targetDatabaseName">Name of the targe database.</param>
        /// <returns>The copy database progress in percentage.</returns>
        public double GetCopyDatabaseProgress(SqlAzureLocation sourceSqlAzureLocation, string targetDatabaseName)
        {
            Helper.LogVerbose(
                this.logger, 
                string.Format(
                    "Getting copy progress of database [{0}] on [{1}]...", 
                    targetDatabaseName, 
                    sourceSqlAzureLocation.ServerName));

            string commandText = string.Format(SystemDatabaseViewTemplate, EscapeLiteral(targetDatabaseName));
            var databaseIdState = ExecuteReaderCommand(
                sourceSqlAzureLocation, 
                MasterDatabaseName, 
                commandText, 
                reader =>
                    {
                        // A database found ONLINE means the copy is done and reports 100. Any
                        // other state gives -1 as a marker to query the copy view. A missing
                        // database gives (0, 0).
                        if (reader.HasRows)
                        {
                            reader.Read();
                            var record = new DatabaseViewRecord
                                             {
                                                 Id = (int)reader[0], 
                                                 Name = (string)reader[1], 
                                                 State = reader[2].ToString()
                                             };
                            return record.State == "ONLINE"
                                       ? new KeyValuePair<int, double>(record.Id, 100)
                                       : new KeyValuePair<int, double>(record.Id, -1);
                        }

                        return new KeyValuePair<int, double>(0, 0);
                    });

            // Values of 100 and 0 return here and only -1 goes on, so a database that does not
            // exist yet reports 0 rather than failing.
            if (databaseIdState.Value >= 0)
            {
                Helper.LogVerbose(
                    this.logger,
                    string.Format(
                        "Got copy progress [{2}] of database [{0}] on [{1}].",
                        targetDatabaseName,
                        sourceSqlAzureLocation.ServerName,
                        databaseIdState.Value));

                return databaseIdState.Value;
            }

            // For example, a database with id 7 in state COPYING gives (7, -1), so this reads the
            // copy row where database_id = 7.
            string secondCommandText = string.Format(SystemDatabaseCopyViewTemplate, databaseIdState.Key);
            var progress = ExecuteReaderCommand(
                sourceSqlAzureLocation, 
                MasterDatabaseName, 
                secondCommandText, 
                reader =>
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();

                            // A NULL percent counts as 0. A non-NULL error_code throws
                            // CopyDatabaseException with the server's description, code 10 and
                            // that error code. The throw passes through ExecuteHelper's catch,
                            // which rethrows it because no handler is given.
                            var record = new DatabaseCopyViewRecord
                                             {
                                                 Id = (int)reader[0], 
                                                 Percent = reader[1] == DBNull.Value ? 0 : (float)reader[1], 
                                                 ErrorCode = reader[2] == DBNull.Value ? default(int?) : (int)reader[2], 
                                                 ErrorDescription = reader[3] == DBNull.Value ? null : (string)reader[3]
                                             };

                            if (record.ErrorCode != null)
                            {
                                throw new CopyDatabaseException(
                                    record.ErrorDescription, 10, record.ErrorCode.Value);
                            }

                            return record.Percent;
                        }

                        // No copy row for the id reports 0.
                        return 0;
                    });

            Helper.LogVerbose(
                this.logger,
                string.Format(
                    "Got copy progress [{2}] of database [{0}] on [{1}].",
                    targetDatabaseName,
                    sourceSqlAzureLocation.ServerName,
                    progress));

            return progress;
        }

        /// <summary>
        /// Get the database info.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Instance of <see cref="SqlAzureLocation"/>.</param>
        /// <param name="databaseName">The database name.</param>
        /// <returns>The instance of <see cref="SqlAzureDatabaseInfo"/>.</returns>
        public SqlAzureDatabaseInfo GetDatabaseInfo(SqlAzureLocation sourceSqlAzureLocation, string databaseName = null)
        {
            // A null or blank name falls back to the location's own database; otherwise the name
            // is trimmed, so " db1 " becomes "db1".
            string targetDatabaseName = string.IsNullOrWhiteSpace(databaseName)
                                            ? sourceSqlAzureLocation.DatabaseName
                                            : databaseName.Trim();
            Helper.LogVerbose(
                this.logger,
                string.Format(
                    "Getting edition, max size and actual size of database [{0}] on [{1}]...",
                    targetDatabaseName,
                    sourceSqlAzureLocation.ServerName));

            string commandText = string.Format(EditionCapacityInfoTemplate, EscapeLiteral(targetDatabaseName));

            // Connects to targetDatabaseName itself, not master, because the partition stats view
            // describes only the connected database.
            return ExecuteReaderCommand(
                sourceSqlAzureLocation, 
                targetDatabaseName, 
                commandText, 
                reader =>
                    {
                        if (reader.HasRows)
                        {
                            reader.Read();

                            var edition = (string)reader[0];
                            var maxSizeBytes = (long)reader[1];
                            var actualSizeMb = Convert.ToDouble(reader[2]);

                            Helper.LogVerbose(
                                this.logger,
                                string.Format(
                                    "Got edition [{0}], max size [{1}B] and actual size [{2}MB] of database [{3}] on [{4}].",
                                    edition,
                                    maxSizeBytes,
                                    actualSizeMb,
                                    targetDatabaseName,
                                    sourceSqlAzureLocation.ServerName));

                            return new SqlAzureDatabaseInfo(edition, maxSizeBytes, actualSizeMb);
                        }

                        // No row gives a StepFaultException with code 12 under
                        // StepType.CopyDatabase.
                        throw new StepFaultException(
                            "Failed to retrieve SQL Azure database information.",
                            StepType.CopyDatabase,
                            12,
                            null);
                    });
        }

        /// <summary>
        /// Get the existing database names.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Instance of <see cref="SqlAzureLocation"/>.</param>
        /// <returns>The existing database names.</returns>
        public IList<string> GetExistingDatabaseNames(SqlAzureLocation sourceSqlAzureLocation)
        {
            Helper.LogVerbose(
                this.logger, 
                string.Format("Getting names of the existing databases [{0}]...", sourceSqlAzureLocation.ServerName));

            var databaseRecords = ExecuteReaderCommand(
                sourceSqlAzureLocation, MasterDatabaseName, SystemDatabaseViewAllTemplate, reader =>
                    {
                        var records = new List<DatabaseViewRecord>();
                        // Reads every row of sys.databases; an empty result gives an empty list.
                        while (reader.Read())
                        {
                            var record = new DatabaseViewRecord
                                             {
                                                 Id = (int)reader[0], 
                                                 Name = (string)reader[1], 
                                                 State = reader[2].ToString()
                                             };
                            records.Add(record);
                        }

                        return records;
                    });

            Helper.LogVerbose(
                this.logger,
                string.Format("Got names of the existing databases [{0}].", sourceSqlAzureLocation.ServerName));

            // Removes only the exact, case-sensitive name "master" and keeps every other name.
            return databaseRecords.Where(r => !r.Name.Equals(MasterDatabaseName)).Select(r => r.Name).ToList();
        }

        /// <summary>
        /// Rename a SQL Azure database.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Instance of <see cref="SqlAzureLocation"/>.</param>
        /// <param name="tempDatabaseName">Temp database name.</param>
        /// <param name="databaseName">Target database name.</param>
        public void RenameDatabase(SqlAzureLocation sourceSqlAzureLocation, string tempDatabaseName, string databaseName)
        {
            Helper.LogVerbose(
                this.logger, 
                string.Format(
                    "Renaming database from [{0}] to [{1}] on [{2}]...", tempDatabaseName, databaseName, sourceSqlAzureLocation.ServerName));

            // Both names are bracketed in the statement, so both are escaped.
            string commandText = string.Format(RenameDatabaseTemplate, EscapeIdentifier(tempDatabaseName), EscapeIdentifier(databaseName));

            // A failed rename is logged with code 13 and thrown, so the caller never takes the
            // temporary name for the new one.
            ExecuteNonQueryCommand(
                sourceSqlAzureLocation, 
                MasterDatabaseName, 
                commandText, 
                ex =>
                    {
                        Helper.LogWarning(
                            this.logger, 
                            string.Format(
                                "Renaming database from [{0}] to [{1}] on [{2}] failed. --> {3}", 
                                tempDatabaseName, 
                                databaseName, 
                                sourceSqlAzureLocation.ServerName, 
                                ex), 
                            13);
                        throw new StepFaultException("Failed to rename the database.", StepType.ImportRestore, 13, ex);
                    });

            Helper.LogVerbose(
                this.logger,
                string.Format(
                    "Renamed database from [{0}] to [{1}] on [{2}]...", tempDatabaseName, databaseName, sourceSqlAzureLocation.ServerName));
        }

        /// <summary>
        /// Start to copy a SQL Azure database.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Source SQL Azure location instance.</param>
        /// <param name="targetDatabaseName">Target database name.</param>
        public void StartCopyDatabase(SqlAzureLocation sourceSqlAzureLocation, string targetDatabaseName)
        {
            Helper.LogVerbose(
                this.logger, 
                string.Format(
                    "Starting to copy database [{0}] on [{1}]...", targetDatabaseName, sourceSqlAzureLocation.ServerName));

            // The source is the location's DatabaseName. Completion is tracked separately through
            // GetCopyDatabaseProgress.
            string commandText = string.Format(
                CopyDatabaseTemplate, EscapeIdentifier(sourceSqlAzureLocation.DatabaseName), EscapeIdentifier(targetDatabaseName));

            // No handler is given, so any failure propagates to the caller.
            ExecuteNonQueryCommand(sourceSqlAzureLocation, MasterDatabaseName, commandText);

            Helper.LogVerbose(
                this.logger,
                string.Format("Started to copy database [{0}] on [{1}].", targetDatabaseName, sourceSqlAzureLocation.ServerName));
        }

        public void TestConnection(SqlAzureLocation sourceSqlAzureLocation)
        {
            Helper.LogVerbose(
                this.logger,
                string.Format(
                    "Testing SQL Azure location for existing databases [{0}]...",
                    sourceSqlAzureLocation.ServerName));

            // The test passes when GetDatabaseInfo can connect to the location's database and read
            // its row. Any failure, including code 12, propagates.
            this.GetDatabaseInfo(sourceSqlAzureLocation);

            Helper.LogVerbose(
                this.logger,
                string.Format(
                    "Tested SQL Azure location for existing databases [{0}].",
                    sourceSqlAzureLocation.ServerName));
        }

        private static string EscapeIdentifier(string name)
        {
            // Doubles ']' so the name fits inside [...]; for example "a]b" becomes "a]]b". Null
            // stays null.
            return name == null ? null : name.Replace("]", "]]");
        }

        private static string EscapeLiteral(string value)
        {
            // Doubles single quotes for use inside '...'; for example "it's" becomes "it''s". Null
            // stays null.
            return value == null ? null : value.Replace("'", "''");
        }

        private static T ExecuteHelper<T>(
            SqlAzureLocation sourceSqlAzureLocation, 
            string databaseName,
            string commandText, 
            Func<SqlCommand, T> func, 
            Func<Exception, T> exceptionHandler = null)
        {
            // A new connection string is built for every call from the location's credentials and
            // the given database.
            string connString = string.Format(
                ConnectionStringTemplate, 
                sourceSqlAzureLocation.ServerNamePrefix, 
                sourceSqlAzureLocation.UserName, 
                sourceSqlAzureLocation.Password, 
                databaseName);

            try
            {
                using (var conn = new SqlConnection(connString))
                {
                    using (var command = conn.CreateCommand())
                    {
                        command.CommandType = CommandType.Text;
                        command.CommandText = commandText;
                        // The command text is set before opening. func runs while the connection
                        // is open, and the using blocks close the command and connection whether
                        // it returns or throws.
                        conn.Open();
                        return func.Invoke(command);
                    }
                }
            }
            catch (Exception ex)
            {
                // Without a handler the exception is rethrown with its stack intact. With one, the
                // handler's return value becomes the result and anything it throws propagates.
                // This includes exceptions raised inside func, such as those thrown by reader
                // delegates.
                if (exceptionHandler == null)
                {
                    throw;
                }

                return exceptionHandler.Invoke(ex);
            }
        }

        private static void ExecuteNonQueryCommand(
            SqlAzureLocation sourceSqlAzureLocation,
            string databaseName,
            string commandText,
            Func<Exception, int> exceptionHandler = null)
        {
            // The affected row count is discarded; the int result type only lets an exception
            // handler return a value in its place.
            ExecuteHelper(
                sourceSqlAzureLocation, 
                databaseName, 
                commandText, 
                command => command.ExecuteNonQuery(), 
                exceptionHandler);
        }

        private static T ExecuteReaderCommand<T>(
            SqlAzureLocation sourceSqlAzureLocation,
            string databaseName,
            string commandText,
            Func<SqlDataReader, T> dataProcessor,
            Func<Exception, T> exceptionHandler = null)
        {
            return ExecuteHelper(
                sourceSqlAzureLocation,
                databaseName,
                commandText, 
                command =>
                    {
                        // The reader is disposed before ExecuteHelper closes the connection, so
                        // dataProcessor must read everything it needs within this call.
                        using (var reader = command.ExecuteReader())
                        {
                            return dataProcessor.Invoke(reader);
                        }
                    }, 
                exceptionHandler);
        }

        /// <summary>
        /// Holds one row of sys.dm_database_copies; ErrorCode stays null when the column is NULL.
        /// </summary>
        private class DatabaseCopyViewRecord
        {
            public int? ErrorCode { get; set; }

            public string ErrorDescription { get; set; }

            public int Id { get; set; }

            public double Percent { get; set; }
        }

        /// <summary>
        /// Holds one row of sys.databases; State keeps state_desc as text, such as ONLINE.
        /// </summary>
        private class DatabaseViewRecord
        {
            public int Id { get; set; }

            public string Name { get; set; }

            public string State { get; set; }
        }
    }
}
