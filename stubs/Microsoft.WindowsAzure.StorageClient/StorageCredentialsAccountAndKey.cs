// Replaces the old storage client library's account credentials: the shared key is handed on
// to Azure.Storage.Blobs, which signs each request with it.
using Azure.Storage;

namespace Microsoft.WindowsAzure
{
    /// <summary>
    /// A storage account's name and shared key.
    /// </summary>
    public class StorageCredentialsAccountAndKey
    {
        public StorageCredentialsAccountAndKey(string accountName, string key)
        {
            SharedKey = new StorageSharedKeyCredential(accountName, key);
        }

        internal StorageSharedKeyCredential SharedKey { get; private set; }
    }
}
