/*
 * Holds two name-to-DateTime maps of deleted blobs, one for on-premises ones; both start empty and
 * are filled by callers, since only the setters are private.
 */
namespace ExecutionTool.Retention
{
    using System;
    using System.Collections.Generic;

    public class RetentionProcessResult
    {
        public RetentionProcessResult()
        {
            this.DeletedBlobs = new Dictionary<string, DateTime>();
            this.DeletedOnPremisesBlobs = new Dictionary<string, DateTime>();
        }

        public Dictionary<string, DateTime> DeletedBlobs { get; private set; }

        public Dictionary<string, DateTime> DeletedOnPremisesBlobs { get; private set; }
    }
}
