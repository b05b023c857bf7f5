namespace DacIEServiceCli.IEService {
    using System.Runtime.Serialization;
    
    /// <summary>
    /// No Name is set on these members, so the property names are the names in the message, and
    /// renaming one changes the contract.
    /// </summary>
    [DataContract]
    public class ConnectionInfo {
        
        [DataMember]
        public string DatabaseName { get; set; }
        
        [DataMember]
        public string Password { get; set; }
        
        [DataMember]
        public string ServerName { get; set; }
        
        [DataMember]
        public string UserName { get; set; }
    }
    
    [DataContract]
    [KnownType(typeof(BlobStorageAccessKeyCredentials))]
    public class BlobCredentials {
        
        [DataMember]
        public string Uri { get; set; }
    }
    
    [DataContract]
    public class BlobStorageAccessKeyCredentials : BlobCredentials {
        
        [DataMember]
        public string StorageAccessKey { get; set; }
    }
    
    [DataContract]
    public class ExportInput {
        
        [DataMember]
        public BlobCredentials BlobCredentials { get; set; }
        
        [DataMember]
        public ConnectionInfo ConnectionInfo { get; set; }
    }
    
    [DataContract]
    public class SelectiveExportInput : ExportInput {
    }
    
    [DataContract]
    public class ImportInput {
        
        [DataMember]
        public string AzureEdition { get; set; }
        
        [DataMember]
        public BlobCredentials BlobCredentials { get; set; }
        
        [DataMember]
        public ConnectionInfo ConnectionInfo { get; set; }
        
        /// <summary>
        /// An int, so the size is in whole gigabytes.
        /// </summary>
        [DataMember]
        public int DatabaseSizeInGB { get; set; }
    }
    
    [DataContract]
    public class StatusInfo {
        
        [DataMember]
        public string ErrorMessage { get; set; }
        
        [DataMember]
        public string Status { get; set; }
    }
}
