using System;
using ExecutionTool.CopyDatabase;
using Common = ExecutionTool.Common;
using Profile = ExecutionTool.Profile;

namespace ExecutionTool.ImportExport
{
    public interface IImportExportServiceAdatper : Common.IConnectivityTestable<string>
    {
        double GetOperationProgress(string endpoint, 
            Profile.SqlAzureLocation source,
            Guid statusTrackId, 
            Common.StepType stepType);

        Guid TriggerExport(
            string endpoint, 
            Profile.SqlAzureLocation sourceSqlAzureLocation,
            Profile.AzureStorageLocation targetAzureStorage, 
            string blobUri,
            string databaseNameToExport);

        Guid TriggerImport(
            string endpoint, 
            Profile.SqlAzureLocation targetSqlAzureLocation,
            Profile.AzureStorageLocation sourceAzureStorage, 
            string blobUri,
            SqlAzureDatabaseInfo databaseInfo,
            string databaseNameToImport);
    }
}
