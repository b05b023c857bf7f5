namespace ExecutionTool.CopyDatabase
{
    using System.Collections.Generic;
    using ExecutionTool.Common;
    using ExecutionTool.Profile;

    /// <summary>
    /// Provides a set of methods to operate on Sql Azure database.
    /// </summary>
    public interface ISqlAzureAdapter : IConnectivityTestable<SqlAzureLocation>
    {
        /// <summary>
        /// Check the required database existence.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Database server location/credential.</param>
        /// <param name="databaseName">The database for which the information is required. The source database name is used if it's omitted</param>
        /// <returns>True if database exists on the server.</returns>
        bool DatabaseExists(SqlAzureLocation sourceSqlAzureLocation, string databaseName);

        /// <summary>
        /// Delete an existing database on SqlAzure server. 
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Database server location/credential.</param>
        /// <param name="targetDatabaseName">The database name to be deleted.</param>
        void DeleteDatabase(SqlAzureLocation sourceSqlAzureLocation, string targetDatabaseName);

        /// <summary>
        /// Get the copy database progress on target database.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Database server location/credential.</param>
        /// <param name="targetDatabaseName">The new database name to be checked.</param>
        /// <returns>100 when the database is of status "Active" and database entry exists.
        /// 0 when the database is not in the sys.databases.
        /// Otherwise 0 &lt; result &lt;100.</returns>
        double GetCopyDatabaseProgress(SqlAzureLocation sourceSqlAzureLocation, string targetDatabaseName);

        /// <summary>
        /// Get database information of an existing database on SqlAzure server.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Database server location/credential.</param>
        /// <param name="databaseName">The database for which the information is required. The source database name is used if it's omitted</param>
        /// <returns>Information of the database found.</returns>
        SqlAzureDatabaseInfo GetDatabaseInfo(SqlAzureLocation sourceSqlAzureLocation, string databaseName = null);

        /// <summary>
        /// Get names of databases existed on the target azure sql database server.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Database server location/credential.</param>
        /// <returns>List of existing database names.</returns>
        IList<string> GetExistingDatabaseNames(SqlAzureLocation sourceSqlAzureLocation);

        /// <summary>
        /// Rename a database on SqlAzure server.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Database server location/credential.</param>
        /// <param name="tempDatabaseName">The temporary database name returned from Copy Database.</param>
        /// <param name="databaseName">The target database name copy to.</param>
        void RenameDatabase(SqlAzureLocation sourceSqlAzureLocation, string tempDatabaseName, string databaseName);

        /// <summary>
        /// Start an copy database opeartion on Sql Azure server.
        /// </summary>
        /// <param name="sourceSqlAzureLocation">Database server location/credential.</param>
        /// <param name="targetDatabaseName">The target database to be copied to.</param>
        void StartCopyDatabase(SqlAzureLocation sourceSqlAzureLocation, string targetDatabaseName);
    }
}
