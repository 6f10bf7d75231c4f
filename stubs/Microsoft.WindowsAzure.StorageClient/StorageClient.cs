// Replaces the old storage client library's blob classes, with only the members that the
// plug-in calls. Each call makes its real request through Azure.Storage.Blobs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;

namespace Microsoft.WindowsAzure.StorageClient
{
    /// <summary>
    /// The blob service of one account.
    /// </summary>
    public class CloudBlobClient
    {
        private readonly BlobServiceClient service;
        private readonly StorageCredentialsAccountAndKey credentials;

        public CloudBlobClient(string baseAddress, StorageCredentialsAccountAndKey credentials)
        {
            this.credentials = credentials;
            service = new BlobServiceClient(new Uri(baseAddress), credentials.SharedKey);
        }

        public CloudBlobContainer GetContainerReference(string containerName)
        {
            return new CloudBlobContainer(service.GetBlobContainerClient(containerName), credentials);
        }

        /// <summary>
        /// The account's containers, read at once.
        /// </summary>
        public IEnumerable<CloudBlobContainer> ListContainers()
        {
            return service.GetBlobContainers().Select(item => GetContainerReference(item.Name)).ToList();
        }
    }

    public enum BlobContainerPublicAccessType
    {
        Off,
        Container
    }

    public class BlobContainerPermissions
    {
        public BlobContainerPublicAccessType PublicAccess { get; set; }
    }

    public class CloudBlobContainer
    {
        private readonly BlobContainerClient container;
        private readonly StorageCredentialsAccountAndKey credentials;

        internal CloudBlobContainer(BlobContainerClient container, StorageCredentialsAccountAndKey credentials)
        {
            this.container = container;
            this.credentials = credentials;
        }

        public string Name
        {
            get { return container.Name; }
        }

        public void CreateIfNotExist()
        {
            container.CreateIfNotExists();
        }

        /// <summary>
        /// Container access lets anyone list and read the container's blobs without credentials.
        /// </summary>
        public void SetPermissions(BlobContainerPermissions permissions)
        {
            container.SetAccessPolicy(permissions.PublicAccess == BlobContainerPublicAccessType.Container
                ? PublicAccessType.BlobContainer
                : PublicAccessType.None);
        }

        public void Delete()
        {
            container.Delete();
        }

        /// <summary>
        /// The block blob at an absolute address.
        /// </summary>
        public CloudBlockBlob GetBlockBlobReference(string blobAddress)
        {
            return new CloudBlockBlob(new BlockBlobClient(new Uri(blobAddress), credentials.SharedKey));
        }
    }

    public enum BlockListingFilter
    {
        Uncommitted
    }

    /// <summary>
    /// One block in a blob's block list.
    /// </summary>
    public class ListBlockItem
    {
        public string Name { get; set; }
    }

    public class BlobProperties
    {
        public string ContentType { get; set; }
    }

    /// <summary>
    /// Thrown when the service refuses a request.
    /// </summary>
    public class StorageClientException : Exception
    {
        public StorageClientException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class CloudBlockBlob
    {
        private readonly BlockBlobClient blob;

        internal CloudBlockBlob(BlockBlobClient blob)
        {
            this.blob = blob;
            Properties = new BlobProperties();
        }

        public BlobProperties Properties { get; private set; }

        /// <summary>
        /// Throws StorageClientException when the blob does not exist.
        /// </summary>
        public IEnumerable<ListBlockItem> DownloadBlockList(BlockListingFilter filter)
        {
            try
            {
                return blob.GetBlockList(BlockListTypes.Uncommitted).Value.UncommittedBlocks.Select(block => new ListBlockItem { Name = block.Name }).ToList();
            }
            catch (RequestFailedException e)
            {
                throw new StorageClientException(e.Message, e);
            }
        }

        /// <summary>
        /// Stages a block with the Base64 MD5 of its bytes, which the service checks. The callback
        /// gets an IAsyncResult whose AsyncState is state; EndPutBlock throws if staging failed.
        /// </summary>
        public IAsyncResult BeginPutBlock(string blockId, Stream blockData, string contentMD5, AsyncCallback callback, object state)
        {
            TaskCompletionSource<object> completion = new TaskCompletionSource<object>(state);
            Task.Run(() => blob.StageBlockAsync(blockId, blockData, new BlockBlobStageBlockOptions
            {
                TransferValidation = new UploadTransferValidationOptions
                {
                    ChecksumAlgorithm = StorageChecksumAlgorithm.MD5,
                    PrecalculatedChecksum = Convert.FromBase64String(contentMD5)
                }
            })).ContinueWith(staged =>
            {
                if (staged.IsFaulted)
                    completion.SetException(staged.Exception.InnerExceptions);
                else
                    completion.SetResult(null);
                if (callback != null)
                    callback(completion.Task);
            });
            return completion.Task;
        }

        public void EndPutBlock(IAsyncResult asyncResult)
        {
            ((Task)asyncResult).GetAwaiter().GetResult();
        }

        public void PutBlockList(IEnumerable<string> blockList)
        {
            blob.CommitBlockList(blockList);
        }

        /// <summary>
        /// Sets the blob's content type from Properties.
        /// </summary>
        public void SetProperties()
        {
            blob.SetHttpHeaders(new BlobHttpHeaders { ContentType = Properties.ContentType });
        }
    }
}
