namespace ExecutionTool.ImportExport
{
    using System;
    using ExecutionTool.Common;
    using ExecutionTool.CopyDatabase;
    using ExecutionTool.Profile;

    /// <summary>
    /// Adapter interface to access Azure Import/Export operations.
    /// </summary>
    public interface IImportExportServiceAdatper : IConnectivityTestable<string>
    {
        /// <summary>
        /// Get a specific operation progress.
        /// </summary>
        /// <param name="endpoint">The Import/Export service endpoint.</param>
        /// <param name="source">Source server and database locatoin.</param>
        /// <param name="statusTrackId">The status track id to query status of a specific operation.</param>
        /// <param name="stepType">Current executing step type.</param>
        /// <returns>Operation progress in percentage.</returns>
        double GetOperationProgress(string endpoint, SqlAzureLocation source, Guid statusTrackId, StepType stepType);

        /// <summary>
        /// Trigger Export operation.
        /// </summary>
        /// <param name="endpoint">The Import/Export service endpoint.</param>
        /// <param name="sourceSqlAzureLocation"> Export source SQL Azure.</param>
        /// <param name="targetAzureStorage">Export target blob storage.</param>
        /// <param name="blobUri">Output blob uri.</param>
        /// <param name="databaseNameToExport"> The date base name that will be backed up.</param>
        /// <returns>The track id for the operation.</returns>
        Guid TriggerExport(
            string endpoint,
            SqlAzureLocation sourceSqlAzureLocation,
            AzureStorageLocation targetAzureStorage,
            string blobUri,
            string databaseNameToExport);

        /// <summary>
        /// Trigger Import operation.
        /// </summary>
        /// <param name="endpoint">The Import/Export service endpoint.</param>
        /// <param name="targetSqlAzureLocation"> Import target SQL Azure.</param>
        /// <param name="sourceAzureStorage">Import source blob storage.</param>
        /// <param name="blobUri">Input blob uri.</param>
        /// <param name="databaseInfo"> Source database service tier information.</param>
        /// <param name="databaseNameToImport"> Target database name after restore.</param>
        /// <returns>The track id for the operation.</returns>
        Guid TriggerImport(
            string endpoint,
            SqlAzureLocation targetSqlAzureLocation,
            AzureStorageLocation sourceAzureStorage,
            string blobUri,
            SqlAzureDatabaseInfo databaseInfo,
            string databaseNameToImport);
    }

    /// <summary>
    /// Adapter interface to access on blob storage used for Data-tier Application export operations.
    /// </summary>
    public interface IStorageAdapter : IConnectivityTestable<AzureStorageLocation>
    {
        /// <summary>
        /// Check if a specific blob exists in the specific blob container.
        /// </summary>
        /// <param name="targetAzureStorage">The target blob container.</param>
        /// <param name="blobAddress">The blob name.</param>
        /// <returns>True if the blob exists.</returns>
        bool BlobExists(AzureStorageLocation targetAzureStorage, string blobAddress);

        /// <summary>
        /// Returns a task, so callers must wait on it before relying on the container.
        /// </summary>
        System.Threading.Tasks.Task CreateContainerIfNotExistAsync(AzureStorageLocation targetAzureStorage, string containerName);

        /// <summary>
        /// Get a blob reference.
        /// The blob container must exist and the blob must not exist
        /// </summary>
        /// <param name="targetAzureStorage">The address and access key of the blob container.</param>
        /// <param name="blobAddress">The name of the blob within the container.</param>
        /// <returns>A blob reference.</returns>
        Microsoft.WindowsAzure.StorageClient.CloudBlob GetBlobReference(AzureStorageLocation targetAzureStorage, string blobAddress);

        /// <summary>
        /// Get the final size of a bacpac from a storage account having finished exporting.
        /// </summary>
        /// <param name="targetAzureStorage">The target blob container.</param>
        /// <param name="blobAddress">The blob name.</param>
        /// <returns>Size of the blob in bytes.</returns>
        /// <remarks>The final bacpac size will be slightly different from the one 
        /// reported by SQL Azure Import/Export service.</remarks>
        double GetFinalBacpacSizeInBytes(AzureStorageLocation targetAzureStorage, string blobAddress);

        /// <summary>
        /// Get blob metadata.
        /// </summary>
        /// <param name="targetAzureStorage">The target blob container.</param>
        /// <param name="blobAddress">The blob name.</param>
        /// <returns>Return a dictionary containing metadata for the blob.</returns>
        System.Collections.Generic.Dictionary<string, string> GetMetadata(AzureStorageLocation targetAzureStorage, string blobAddress);

        /// <summary>
        /// List all blobs in a given container.
        /// </summary>
        /// <param name="targetAzureStorage">The blob container.</param>
        /// <param name="containerName">The container name</param>
        /// <returns>A list of blobs in the blob container.</returns>
        System.Collections.Generic.IEnumerable<Microsoft.WindowsAzure.StorageClient.CloudBlob> ListBlobs(
            AzureStorageLocation targetAzureStorage, string containerName);

        /// <summary>
        /// Set blob metadata.
        /// </summary>
        /// <param name="targetAzureStorage">The target blob contaniner.</param>
        /// <param name="blobAddress">The blob name.</param>
        /// <param name="metadata">The metadata to be set for the blob.</param>
        void SetMetadata(AzureStorageLocation targetAzureStorage, string blobAddress, System.Collections.Generic.Dictionary<string, string> metadata);
    }
}
