namespace ExecutionTool.CopyDatabase
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Edition and size cap of a SQL Azure database.
    /// </summary>
    public class SqlAzureDatabaseInfo
    {
        private const double BytesPerGb = 1024d * 1024d * 1024d;

        /// <summary>
        /// Initializes a new instance from what the server reports.
        /// </summary>
        /// <param name="edition">The edition name, such as "web".</param>
        /// <param name="maxSizeInBytes">The size cap in bytes.</param>
        /// <param name="actualSizeInMb">The space the database takes now.</param>
        public SqlAzureDatabaseInfo(string edition, long maxSizeInBytes, double actualSizeInMb)
        {
            this.Edition = ParseEdition(edition);
            this.MaxSizeInGb = (int)Math.Ceiling(maxSizeInBytes / BytesPerGb);
        }

        /// <summary>
        /// Initializes a new instance from an edition and a size cap such as "10GB".
        /// </summary>
        public SqlAzureDatabaseInfo(string edition, string maxSize)
        {
            this.Edition = ParseEdition(edition);
            this.MaxSizeInGb = int.Parse(maxSize.Trim().ToUpperInvariant().Replace("GB", string.Empty), CultureInfo.InvariantCulture);
        }

        public SqlAzureDatabaseEdtion Edition { get; private set; }

        public int MaxSizeInGb { get; private set; }

        private static SqlAzureDatabaseEdtion ParseEdition(string edition)
        {
            return (SqlAzureDatabaseEdtion)Enum.Parse(typeof(SqlAzureDatabaseEdtion), edition.Trim(), true);
        }
    }
}
