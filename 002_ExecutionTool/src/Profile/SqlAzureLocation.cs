namespace ExecutionTool.Profile
{
    using System.Runtime.Serialization;
    using ExecutionTool.Common;

    /// <summary>
    /// A SQL Azure server, the login on it and a database.
    /// </summary>
    [DataContract]
    public class SqlAzureLocation
    {
        [DataMember]
        public string DatabaseName { get; set; }

        /// <summary>
        /// Only the encrypted form is serialized, as <see cref="AzureStorageLocation"/> keeps its
        /// access key.
        /// </summary>
        [DataMember]
        public string EncryptedPassword { get; set; }

        /// <summary>
        /// Get or set the decrypted password.
        /// </summary>
        public string Password
        {
            get
            {
                return Helper.Decrypt(this.EncryptedPassword);
            }

            set
            {
                this.EncryptedPassword = Helper.Encrypt(value);
            }
        }

        /// <summary>
        /// The full DNS name of the server, such as abc.database.windows.net.
        /// </summary>
        [DataMember]
        public string ServerName { get; set; }

        /// <summary>
        /// The first label of the server name, such as abc.
        /// </summary>
        public string ServerNamePrefix
        {
            get
            {
                return this.ServerName.Split('.')[0];
            }
        }

        [DataMember]
        public string UserName { get; set; }
    }
}
