namespace ExecutionTool.Profile
{
    using System.Runtime.Serialization;
    using ExecutionTool.Common;

    /// <summary>
    /// The Azure storage where the blob contaniner/folder resides.
    /// </summary>
    [DataContract]
    public class AzureStorageLocation
    {
        [DataMember]
        public string Description { get; set; }

        /// <summary>
        /// Only the encrypted form is serialized, so a saved profile never carries the plain access
        /// key; AccessKey has no DataMember and is rebuilt from this on read.
        /// </summary>
        [DataMember]
        public string EncryptedAccessKey { get; set; }

        /// <summary>
        /// Get or set the decrypted access key.
        /// </summary>
        /// <remarks>When it's a URI, one should take the part at the end after '=' as the access key.</remarks>
        public string AccessKey
        {
            get
            {
                // Decrypts on every read, so each access pays the cost again and yields a fresh
                // string.
                return Helper.Decrypt(this.EncryptedAccessKey);
            }

            set
            {
                // Setting the plain key immediately replaces the stored encrypted value.
                this.EncryptedAccessKey = Helper.Encrypt(value);
            }
        }

        [DataMember]
        public string StorageAccount { get; set; }
    }
}
