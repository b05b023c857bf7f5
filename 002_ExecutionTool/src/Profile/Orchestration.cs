/*
 * Data-contract flags choosing the copy, export, export-check and on-premises copy steps, plus a
 * DaysToKeep count and NotificationList string, serialized under their property names.
 */
using System.Runtime.Serialization;

namespace ExecutionTool.Profile
{
    [DataContract]
    public class Orchestration
    {
        [DataMember]
        public bool CopyDatabase { get; set; }

        [DataMember]
        public bool CopyToOnPremises { get; set; }

        [DataMember]
        public int DaysToKeep { get; set; }

        [DataMember]
        public bool Export { get; set; }

        [DataMember]
        public string NotificationList { get; set; }

        [DataMember]
        public bool VerifyExport { get; set; }
    }
}
