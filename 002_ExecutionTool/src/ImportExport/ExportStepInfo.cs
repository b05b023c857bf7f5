/*
 * Records one export request: status tracking id, blob address, bacpac size and database details.
 * Container and blob names are read from BlobAddress, expected as container/blob.
 */
using ExecutionTool.CopyDatabase;

namespace ExecutionTool.ImportExport
{
    public class ExportStepInfo
    {
        public ExportStepInfo(System.Guid statusTrackId, 
            string blobAddress, 
            double bacpacFileSizeInBytes,
            SqlAzureDatabaseInfo info)
        {
            this.StatusTrackId = statusTrackId;
            this.BlobAddress = blobAddress;
            this.BacpacFileSizeInBytes = bacpacFileSizeInBytes;
            this.DatabaseInfo = info;
        }

        public double BacpacFileSizeInBytes { get; set; }

        public string BlobAddress { get; private set; }

        public string BlobName
        {
            get
            {
                // Takes the part after the first '/': "backups/db.bacpac" gives "db.bacpac",
                // "a/b/c" gives only "b", and no slash throws IndexOutOfRangeException.
                return BlobAddress.Split('/')[1];
            }
        }

        public string ContainerName
        {
            get
            {
                return BlobAddress.Split('/')[0];
            }
        }

        public SqlAzureDatabaseInfo DatabaseInfo { get; set; }

        public System.Guid StatusTrackId { get; private set; }
    }
}
