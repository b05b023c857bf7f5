using ExecutionTool.Common;
using ExecutionTool.Profile;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Practices.EnterpriseLibrary.Logging;
using Microsoft.Practices.ServiceLocation;

namespace ExecutionTool.ImportExport
{
    /// <summary>
    /// Every call builds its own blob client from the account name and key, so no connection state
    /// is kept between calls.
    /// </summary>
    public class StorageAdapter : IStorageAdapter, IConnectivityTestable<AzureStorageLocation>
    {
        private readonly LogWriter logger;

        public StorageAdapter(LogWriter logger = null)
        {
            // With no logger passed in, one is resolved from the service locator, which must
            // already be configured.
            this.logger = logger ?? ServiceLocator.Current.GetInstance<LogWriter>();
        }

        /// <summary>
        /// Determines whether the blob exists.
        /// </summary>
        /// <param name="targetAzureStorage">The target azure storage.</param>
        /// <param name="blobAddress">The blob address.</param>
        /// <returns>
        ///   <c>true</c> if [contains] [the specified target azure storage]; otherwise, <c>false</c>.
        /// </returns>
        public bool BlobExists(AzureStorageLocation targetAzureStorage, string blobAddress)
        {
            // The endpoint is used only for logging here; the blob reference is built separately
            // below.
            Helper.LogVerbose(logger, string.Format("Checking whether blob [{0}] on [{1}] exists...", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));

            // Retrive the blob to be checked.
            CloudBlob blob = this.GetBlobReference(targetAzureStorage, blobAddress);

            // Fetch its detailed properties.
            try
            {
                // Fetching attributes is the existence probe: it either succeeds or throws a
                // not-found storage error.
                blob.FetchAttributes();
                Helper.LogVerbose(logger, string.Format("Checked that blob [{0}] on [{1}] exists.", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));
                return true;
            }
            catch (StorageClientException ex)
            {
                // Only not-found means false; auth or network errors are rethrown so they are not
                // mistaken for a missing blob.
                if (ex.ErrorCode == StorageErrorCode.ResourceNotFound)
                {
                    // This is what we are expecting if the blob doesn't exist.
                    Helper.LogVerbose(logger, string.Format("Checked that blob [{0}] on [{1}] doesn't exist.", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));
                    return false;
                }
                else
                {
                    //We don't know how to handle this condition right now
                    throw;
                }
            }
        }

        /// <summary>
        /// Creates the container if not exist async.
        /// </summary>
        /// <param name="targetAzureStorage">The target azure storage.</param>
        /// <param name="containerName">Name of the container.</param>
        /// <returns></returns>
        public Task CreateContainerIfNotExistAsync(AzureStorageLocation targetAzureStorage, string containerName)
        {
            Helper.LogVerbose(logger, string.Format("Creating container if not exist [{0}] on [{1}]...", containerName, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));
            // Nothing is sent to storage until the returned task runs the begin/end pair.
            var cloudBlobClient = new CloudBlobClient(BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount), new StorageCredentialsAccountAndKey(targetAzureStorage.StorageAccount, targetAzureStorage.AccessKey));
            var cloudBlobContainer = cloudBlobClient.GetContainerReference(containerName);
            // The task result is true only when the container was newly created; callers treating
            // it as a plain Task lose that flag.
            var division = Task<bool>.Factory.FromAsync(cloudBlobContainer.BeginCreateIfNotExist, cloudBlobContainer.EndCreateIfNotExist, null);
            return division;
        }

        /// <summary>
        /// Gets the reference to.
        /// </summary>
        /// <param name="targetAzureStorage">The target azure storage.</param>
        /// <param name="blobAddress">The blob address.</param>
        /// <returns></returns>
        public CloudBlob GetBlobReference(AzureStorageLocation targetAzureStorage, string blobAddress)
        {
            Helper.LogVerbose(logger, string.Format("Getting blob reference to [{0}] on [{1}]...", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));

            // Prepare source blob object from Azure storage
            var cloudBlobClient = new CloudBlobClient(BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount), new StorageCredentialsAccountAndKey(targetAzureStorage.StorageAccount, targetAzureStorage.AccessKey));
            // A blob address is resolved against the account endpoint, so it must include the
            // container name.
            var ret = cloudBlobClient.GetBlobReference(blobAddress);

            Helper.LogVerbose(logger, string.Format("Got blob reference to [{0}] on [{1}].", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));
            return ret;
        }

        /// <summary>
        /// Gets the size of the final bacpac.
        /// </summary>
        /// <param name="targetAzureStorage">The target azure storage.</param>
        /// <param name="blobAddress">The blob address.</param>
        /// <returns></returns>
        public double GetFinalBacpacSizeInBytes(AzureStorageLocation targetAzureStorage, string blobAddress)
        {
            Helper.LogVerbose(logger, string.Format("Getting size of blob [{0}] on [{1}]...", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));

            // Retrieve final BACPAC's actual size in bytes for bandwidth usage calculation.
            CloudBlob finalBacpac = this.GetBlobReference(targetAzureStorage, blobAddress);

            // Fetch its properties
            finalBacpac.FetchAttributes();
            // Length is only valid after FetchAttributes; without it the property stays at its
            // default.
            var ret = finalBacpac.Properties.Length;
            Helper.LogVerbose(logger, string.Format("Got size [{2}B] of blob [{0}] on [{1}].", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount), ret));
            // The long length is widened to double for the bandwidth calculation.
            return ret;
        }

        /// <summary>
        /// Gets the metadata.
        /// </summary>
        /// <param name="targetAzureStorage">The target azure storage.</param>
        /// <param name="blobAddress">The blob address.</param>
        /// <returns>
        /// A dictionary of the metadata names and values.
        /// </returns>
        public Dictionary<string, string> GetMetadata(AzureStorageLocation targetAzureStorage, string blobAddress)
        {
            Helper.LogVerbose(logger, string.Format("Getting metadata for blob [{0}] on [{1}]...", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));
            CloudBlob blob = this.GetBlobReference(targetAzureStorage, blobAddress);
            // Without this fetch the metadata collection is empty and the returned dictionary
            // would be too.
            blob.FetchAttributes();  //You must fetch attributes to get metadata properties
            var strBuilder = new StringBuilder();
            var ret = new Dictionary<string, string>(blob.Metadata.Count);
            for (int i = 0; i < blob.Metadata.Count; i++)
            {
                // Keys and values are read by the same index, relying on the collection keeping
                // them aligned.
                string key = blob.Metadata.Keys[i];
                string value = blob.Metadata[i];
                // Add throws on a duplicate key, which a name/value collection could in principle
                // hold.
                ret.Add(key, value);
                strBuilder.Append(string.Format("{0}:{1};", key, value));
            }

            Helper.LogVerbose(logger, string.Format("Got metadata [{2}] for blob [{0}] on [{1}].", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount), strBuilder));
            return ret;
        }

        /// <summary>
        /// Lists the BLOBs.
        /// </summary>
        /// <param name="targetAzureStorage">The target azure storage.</param>
        /// <param name="containerName">Name of the container.</param>
        /// <returns></returns>
        public IEnumerable<CloudBlob> ListBlobs(AzureStorageLocation targetAzureStorage, string containerName)
        {
            // Get a enumerable list of blob item from the container, note that we are using flat blob listing since blobbed BACPAC is flat file.
            var cloudBlobClient = new CloudBlobClient(BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount), new StorageCredentialsAccountAndKey(targetAzureStorage.StorageAccount, targetAzureStorage.AccessKey));
            var cloudBlobContainer = cloudBlobClient.GetContainerReference(containerName);
            Helper.LogVerbose(logger, string.Format("Listing files in container [{0}]...", cloudBlobContainer.Uri));
            // Flat listing returns blobs in every virtual directory; OfType below drops any
            // non-blob items.
            var blobRequestOptions = new BlobRequestOptions() { UseFlatBlobListing = true, BlobListingDetails = BlobListingDetails.None };
            // ListBlobs is lazy, so the request is only issued by ToList below.
            var enumerableBlobItemList = cloudBlobContainer.ListBlobs(blobRequestOptions);

            // Extract the list of CloudBlob out.
            var cloudBlobList = enumerableBlobItemList.OfType<CloudBlob>().ToList();
            Helper.LogVerbose(logger, string.Format("Listed [{1}] files in folder [{0}]...", cloudBlobContainer.Uri, cloudBlobList.Count));
            return cloudBlobList;
        }

        /// <summary>
        /// Sets the metadata.
        /// </summary>
        /// <param name="targetAzureStorage">The target azure storage.</param>
        /// <param name="blobAddress">The blob address.</param>
        /// <param name="metadata">The metadata.</param>
        public void SetMetadata(AzureStorageLocation targetAzureStorage, string blobAddress, Dictionary<string, string> metadata)
        {
            Helper.LogVerbose(logger, string.Format("Setting metadata for blob [{0}] on [{1}]...", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));
            var cloudBlobClient = new CloudBlobClient(BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount), new StorageCredentialsAccountAndKey(targetAzureStorage.StorageAccount, targetAzureStorage.AccessKey));
            var cloudBlob = cloudBlobClient.GetBlobReference(blobAddress);

            var strBuilder = new StringBuilder();
            foreach (var pair in metadata)
            {
                // Metadata is not fetched first, so existing entries not in the dictionary are
                // replaced when SetMetadata sends this set.
                cloudBlob.Metadata[pair.Key] = pair.Value;
                strBuilder.Append(string.Format("{0}:{1};", pair.Key, pair.Value));
            }

            // Sends the whole metadata set in one request; a missing blob makes this throw.
            cloudBlob.SetMetadata();
            Helper.LogVerbose(logger, string.Format("Set metadata [{2}] for blob [{0}] on [{1}].", blobAddress, BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount), strBuilder));
        }

        /// <summary>
        /// Tests the connection.
        /// </summary>
        /// <param name="targetAzureStorage">The target azure storage.</param>
        public void TestConnection(AzureStorageLocation targetAzureStorage)
        {
            Helper.LogVerbose(logger, string.Format("Testing connnection to blob storage [{0}]...", BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));
            // Building the client makes no request; the service-properties call below is what
            // proves the key works.
            var cloudBlobClient = new CloudBlobClient(BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount), new StorageCredentialsAccountAndKey(targetAzureStorage.StorageAccount, targetAzureStorage.AccessKey));

            // Test connectivity by retrieving the service properties.
            cloudBlobClient.GetServiceProperties();
            Helper.LogVerbose(logger, string.Format("Tested connnection to blob storage [{0}].", BuildBlobServiceEndpoint(targetAzureStorage.StorageAccount)));
        }

        #region Misc

        private static string BuildBlobServiceEndpoint(string storageAccount)
        {
            // Always targets the public cloud blob endpoint over HTTPS; other storage endpoints
            // are not supported.
            return string.Format("https://{0}.blob.core.windows.net", storageAccount);
        }

        #endregion
    }
}
