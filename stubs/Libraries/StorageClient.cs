// Stand-in for the Windows Azure StorageClient 1.x library, which no registry here serves: the
// members that the execution tool calls, handing the blob work on to the served
// WindowsAzure.Storage package. A not-found answer becomes a StorageClientException with
// StorageErrorCode.ResourceNotFound, as the 1.x library reports it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using Storage = Microsoft.WindowsAzure.Storage;

namespace Microsoft.WindowsAzure
{
    public class StorageCredentialsAccountAndKey
    {
        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            this.Credentials = new Storage.Auth.StorageCredentials(accountName, key);
        }

        internal Storage.Auth.StorageCredentials Credentials { get; private set; }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public enum StorageErrorCode
    {
        ResourceNotFound,
        ServiceError
    }

    public enum BlobListingDetails
    {
        None
    }

    public delegate void RetryPolicy();

    public static class RetryPolicies
    {
        /// <summary>
        /// The policy returned here does nothing, so no request is retried; the 1.x library retries
        /// up to retryCount times at the given interval.
        /// </summary>
        public static RetryPolicy Retry(int retryCount, TimeSpan intervalBetweenRetries)
        {
            return () => { };
        }
    }

    public class StorageClientException : Exception
    {
        public StorageClientException(StorageErrorCode errorCode, string message, Exception innerException)
            : base(message, innerException)
        {
            this.ErrorCode = errorCode;
        }

        public StorageErrorCode ErrorCode { get; private set; }

        internal static T Call<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Storage.StorageException ex)
            {
                bool notFound = ex.RequestInformation != null && ex.RequestInformation.HttpStatusCode == (int)HttpStatusCode.NotFound;
                throw new StorageClientException(notFound ? StorageErrorCode.ResourceNotFound : StorageErrorCode.ServiceError, ex.Message, ex);
            }
        }
    }

    public class BlobRequestOptions
    {
        public BlobListingDetails BlobListingDetails { get; set; }

        public RetryPolicy RetryPolicy { get; set; }

        public TimeSpan? Timeout { get; set; }

        public bool UseFlatBlobListing { get; set; }
    }

    public class BlobProperties
    {
        public DateTime LastModifiedUtc { get; internal set; }

        public long Length { get; internal set; }
    }

    public class CloudBlobClient
    {
        private readonly Storage.Blob.CloudBlobClient client;

        public CloudBlobClient(string baseAddress, StorageCredentialsAccountAndKey credentials)
        {
            this.client = new Storage.Blob.CloudBlobClient(new Uri(baseAddress), credentials.Credentials);
        }

        /// <summary>
        /// The address is either "container/blob" under this account or the blob's absolute URI.
        /// </summary>
        public CloudBlob GetBlobReference(string blobAddress)
        {
            Uri uri;
            if (!Uri.TryCreate(blobAddress, UriKind.Absolute, out uri))
            {
                uri = new Uri(this.client.BaseUri.AbsoluteUri.TrimEnd('/') + "/" + blobAddress);
            }

            return new CloudBlob(new Storage.Blob.CloudBlob(uri, this.client.Credentials));
        }

        public CloudBlobContainer GetContainerReference(string containerName)
        {
            return new CloudBlobContainer(this.client.GetContainerReference(containerName));
        }

        public void GetServiceProperties()
        {
            StorageClientException.Call(() => this.client.GetServiceProperties());
        }
    }

    public class CloudBlobContainer
    {
        private readonly Storage.Blob.CloudBlobContainer container;

        internal CloudBlobContainer(Storage.Blob.CloudBlobContainer container)
        {
            this.container = container;
        }

        public Uri Uri
        {
            get { return this.container.Uri; }
        }

        public IAsyncResult BeginCreateIfNotExist(AsyncCallback callback, object state)
        {
            return this.container.BeginCreateIfNotExists(callback, state);
        }

        public bool EndCreateIfNotExist(IAsyncResult asyncResult)
        {
            return StorageClientException.Call(() => this.container.EndCreateIfNotExists(asyncResult));
        }

        public IEnumerable<CloudBlob> ListBlobs(BlobRequestOptions options)
        {
            // BlobListingDetails is ignored, and only blobs are kept, so a listing that is not
            // flat loses its directory entries, which the 1.x library returns.
            return StorageClientException.Call(
                () => this.container.ListBlobs(null, options.UseFlatBlobListing).OfType<Storage.Blob.CloudBlob>().Select(b => new CloudBlob(b)).ToList());
        }
    }

    public class CloudBlob
    {
        private readonly Storage.Blob.CloudBlob blob;

        internal CloudBlob(Storage.Blob.CloudBlob blob)
        {
            this.blob = blob;
            this.Metadata = new NameValueCollection();
            this.Properties = new BlobProperties();
            this.ReadAttributes();
        }

        public NameValueCollection Metadata { get; private set; }

        public string Name
        {
            get { return this.blob.Name; }
        }

        public BlobProperties Properties { get; private set; }

        public Uri Uri
        {
            get { return this.blob.Uri; }
        }

        public bool DeleteIfExists()
        {
            return StorageClientException.Call(() => this.blob.DeleteIfExists());
        }

        public void DownloadToStream(Stream target, BlobRequestOptions options)
        {
            var requestOptions = new Storage.Blob.BlobRequestOptions { MaximumExecutionTime = options.Timeout };
            StorageClientException.Call(() => { this.blob.DownloadToStream(target, null, requestOptions); return 0; });
        }

        public void FetchAttributes()
        {
            StorageClientException.Call(() => { this.blob.FetchAttributes(); return 0; });
            this.ReadAttributes();
        }

        public void SetMetadata()
        {
            this.blob.Metadata.Clear();
            foreach (string key in this.Metadata.AllKeys)
            {
                this.blob.Metadata[key] = this.Metadata[key];
            }

            StorageClientException.Call(() => { this.blob.SetMetadata(); return 0; });
        }

        private void ReadAttributes()
        {
            this.Metadata.Clear();
            foreach (var pair in this.blob.Metadata)
            {
                this.Metadata[pair.Key] = pair.Value;
            }

            this.Properties.Length = this.blob.Properties.Length;
            this.Properties.LastModifiedUtc = this.blob.Properties.LastModified.HasValue ? this.blob.Properties.LastModified.Value.UtcDateTime : DateTime.MinValue;
        }
    }
}
