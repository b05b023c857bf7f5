/*
 * Holds an import step's status-tracking Guid and temporary database name, both fixed when the
 * object is constructed.
 */
namespace ExecutionTool.ImportExport
{
    using System;

    public class ImportStepInfo
    {
        public ImportStepInfo(Guid statusTrackId, string tempDbName)
        {
            this.StatusTrackId = statusTrackId;
            this.TempDatabaseName = tempDbName;
        }

        public Guid StatusTrackId { get; private set; }

        public string TempDatabaseName { get; private set; }
    }
}
