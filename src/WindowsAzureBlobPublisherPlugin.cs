using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Microsoft.Expression.Encoder.Plugins.Publishing;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;

namespace WABSPublisherForExpressionEncoder
{
    /// <summary>
    /// Class defining the plugin.
    /// </summary>
    [EncoderPlugin("Windows Azure Blob Storage", "Windows Azure Blob Storage Publisher for Expression Encoder")]
    public class WindowsAzureBlobPublisherPlugin : PublishPlugin
    {
        private WindowsAzureBlobStorageAccountProperties publishAccountProperties;
        private PluginSettings simpleSettingsUi;
        /// <summary>
        /// Constructor
        /// </summary>
        public WindowsAzureBlobPublisherPlugin()
        {
            // Values start from the saved user settings, so the account entered earlier reappears.
            publishAccountProperties = new WindowsAzureBlobStorageAccountProperties();
        }

        /// <summary>
        /// Create the advanced settings editor UI.
        /// </summary>
        /// <returns>Settings UI.</returns>
        public override object CreateAdvancedSettingsEditor()
        {
            
            // Passes the current simpleSettingsUi, which only CreateStandardSettingsEditor
            // assigns. The advanced UI uses it for preview.
            return new AdvancedSettings(ref publishAccountProperties, ref simpleSettingsUi, PublishingHost);
        }

        /// <summary>
        /// Create the standard settings editor UI.
        /// </summary>
        /// <returns>Settings UI.</returns>
        public override object CreateStandardSettingsEditor()
        {
            simpleSettingsUi = new PluginSettings(ref publishAccountProperties);
            return simpleSettingsUi;
        }

        /// <summary>
        /// Create UI strings from the provided XML.
        /// </summary>
        /// <param name="reader">Reader with the UI strings.</param>
        public override void LoadJobSettings(XmlReader reader)
        {
            // Not wrapped, so a missing root element throws. Each field below is wrapped on its
            // own, so a missing element keeps the current value.
            reader.ReadStartElement("WindowsAzureBlobPublisherPlugin");
           
            try
            {
                // Elements must come in the order SaveJobSettings writes them. Assigning through
                // the properties also saves every value except ContainerName to user settings.
                publishAccountProperties.AccountSharedKey = reader.ReadElementString("AccountSharedKey");
            }
            catch (XmlException)
            { }

            try
            {
                publishAccountProperties.AccountName = reader.ReadElementString("AccountName");
            }
            catch (XmlException)
            { }

            try
            {
                publishAccountProperties.BlobStorageEndpoint = reader.ReadElementString("BlobStorageEndpoint");
            }
            catch (XmlException)
            { }

           
            try
            {
                publishAccountProperties.ContainerName = reader.ReadElementString("ContainerName");
            }
            catch (XmlException)
            { }

            try
            {
                publishAccountProperties.CDNEndpoint = reader.ReadElementString("CDNEndpoint");
            }
            catch (XmlException)
            { }

            try
            {
                reader.ReadEndElement();
            }
            catch (XmlException)
            { }
        }

        /// <summary>
        /// Create UI strings from the provided XML.
        /// </summary>
        /// <param name="reader">Reader with plugin's UI settings.</param>
        public override void LoadUISettings(XmlReader reader)
        {
            // Unlike LoadJobSettings, a missing root element is tolerated here.
            try
            {
                reader.ReadStartElement("WindowsAzureBlobPublisherPlugin");
            }
            catch (XmlException)
            { }

            try
            {
                publishAccountProperties.AccountSharedKey = reader.ReadElementString("AccountSharedKey");
            }
            catch (XmlException)
            {}

            try
            {
                publishAccountProperties.AccountName = reader.ReadElementString("AccountName");
            }
            catch (XmlException)
            {}

            try
            {
                publishAccountProperties.BlobStorageEndpoint = reader.ReadElementString("BlobStorageEndpoint");
            }
            catch (XmlException)
            {}

            try
            {
                publishAccountProperties.ContainerName = reader.ReadElementString("ContainerName");
            }
            catch (XmlException)
            {}

            try
            {
                publishAccountProperties.CDNEndpoint = reader.ReadElementString("CDNEndpoint");
            }
            catch (XmlException)
            {}

            try
            {
                reader.ReadEndElement();
            }
            catch (XmlException)
            { }

        }

        /// <summary>
        /// Persist the job settings to XML.
        /// </summary>
        /// <param name="writer">Writer to be used to persist the job settings.</param>
        public override void SaveJobSettings(XmlWriter writer)
        {
            // The element order here is the order the load methods expect.
            writer.WriteStartElement("WindowsAzureBlobPublisherPlugin");
            
            writer.WriteElementString("AccountSharedKey", publishAccountProperties.AccountSharedKey);
            writer.WriteElementString("AccountName", publishAccountProperties.AccountName);
            writer.WriteElementString("BlobStorageEndpoint", publishAccountProperties.BlobStorageEndpoint);
            writer.WriteElementString("ContainerName", publishAccountProperties.ContainerName);
            writer.WriteElementString("CDNEndpoint", publishAccountProperties.CDNEndpoint);
                        
            writer.WriteEndElement();
        }

        /// <summary>
        /// Persist the UI settings to XML.
        /// </summary>
        /// <param name="writer">Writer to be used to persist the UI settings.</param>
        public override void SaveUISettings(XmlWriter writer)
        {
            writer.WriteStartElement("WindowsAzureBlobPublisherPlugin");

            writer.WriteElementString("AccountSharedKey", publishAccountProperties.AccountSharedKey);
            writer.WriteElementString("AccountName", publishAccountProperties.AccountName);
            writer.WriteElementString("BlobStorageEndpoint", publishAccountProperties.BlobStorageEndpoint);
            writer.WriteElementString("ContainerName", publishAccountProperties.ContainerName);
            writer.WriteElementString("CDNEndpoint", publishAccountProperties.CDNEndpoint);
           
            writer.WriteEndElement();
        }

        /// <summary>
        /// Set by CancelPublish and read between blocks through the cancel callback.
        /// </summary>
        protected bool cancelled = false;

        /// <summary>
        /// Called when the user cancels the encoding.
        /// </summary>
        protected override void CancelPublish()
        {
            cancelled = true;
        }

        /// <summary>
        /// The main plugin method. This is called when publish is selected.
        /// </summary>
        /// <param name="rootPath">The path used for all keys that will be published.</param>
        /// <param name="filesToPublish">The list of fully-qualified file names to publish.</param>
        public override void PerformPublish(string rootPath, string[] filesToPublish)
        {
            
            // Rejects an empty container name before any network call, so no credentials or client
            // are created for a job that cannot publish.
            if (String.IsNullOrEmpty(publishAccountProperties.ContainerName))
                throw new Exception("Invalid container name");

            // Reset here so a cancel from an earlier publish does not skip every file in this one.
            cancelled = false;

            // Get references
            StorageCredentialsAccountAndKey Credentials = new StorageCredentialsAccountAndKey(publishAccountProperties.AccountName, publishAccountProperties.AccountSharedKey);
            CloudBlobClient client = new CloudBlobClient(publishAccountProperties.BlobStorageEndpoint, Credentials);
            CloudBlobContainer container = client.GetContainerReference(publishAccountProperties.ContainerName);

            // Create container and enable public access if it doesn't currently exist.
            container.CreateIfNotExist();
            // Runs on every publish, not only on creation, so an existing container is also
            // switched to public read access. The preview and embed URLs depend on this.
            container.SetPermissions(new BlobContainerPermissions
            {
                PublicAccess = BlobContainerPublicAccessType.Container
            });

            // Loop through all files
            for (int i = 0; i < filesToPublish.Length; i++)
            {
                // Check if the user wants to cancel
                if (!cancelled)
                {
                    // Each upload reads the flag through the lambda, so a cancel stops the current
                    // file between blocks. The loop then skips every remaining file.
                    string fname = Path.GetFileName(filesToPublish[i]);
                    doUpload(publishAccountProperties.BlobStorageEndpoint,container, filesToPublish[i], (prog, status) => { OnProgress("Publishing " + fname + " (" + status + ") " + prog + "%", prog); }, () => cancelled);
                }
            }

           
        }

        /// <summary>
        /// Uploads one file as numbered 2 MB blocks, then commits them into a block blob. Blocks
        /// already uploaded but not committed are reused. Returns without committing when
        /// cancelled, so those blocks remain for the next attempt.
        /// </summary>
        private static void doUpload(String endPoint, CloudBlobContainer container, string path, Action<int,string> progress, Func<Boolean> cancel) {
            try {
                //make a builder appended with azure FQN
                UriBuilder urlBuilder = new UriBuilder(endPoint);
                // The endpoint's own path (a path-style account) stays before the container. Only
                // the file name is kept, so files with the same name in different folders map to
                // the same blob.
                urlBuilder.Path = urlBuilder.Path.TrimEnd('/') + "/" + container.Name + "/" + Path.GetFileName(path);

                if (progress != null) { progress.Invoke(0, "Beginning transfer.."); }

                //get the blockreference
                CloudBlockBlob Blob = container.GetBlockBlobReference(urlBuilder.Uri.ToString());

                FileInfo fi = new FileInfo(path);
                // Number of 2 MB (2097152-byte) blocks, rounded up. Example: a 5242880-byte file
                // is 2 full blocks plus 1048576 bytes, so 3 blocks. An empty file gives 0.
                long fileBlocks = fi.Length / 2097152 + (fi.Length % 2097152 > 0 ? 1 : 0);
                // Every block ID ends with the file's last write time, so blocks left by another
                // version of the file are not taken for this one.
                byte[] stamp = BitConverter.GetBytes(fi.LastWriteTimeUtc.Ticks);

                // 0 uploads the whole file, a positive value resumes at that block, and -1 skips
                // straight to the commit.
                int startBlock = 0;
            
                try 
                {
                    // Resuming assumes the uncommitted blocks with this file's stamp are its first N
                    // blocks, in order.
                    IEnumerable<ListBlockItem> uncommittedBlocks = Blob.DownloadBlockList(BlockListingFilter.Uncommitted).Where(b => Convert.FromBase64String(b.Name).Skip(4).SequenceEqual(stamp)).ToList(); // this throws a StorageClientException if the blob doesn't exist yet
                    
                    // A count of 0, or one larger than fileBlocks, leaves startBlock at 0 and the
                    // whole file is sent again.
                    if(uncommittedBlocks.Count() > 0 && uncommittedBlocks.Count() < fileBlocks) {
                        Debug.Write("Patial upload detected");
                        startBlock = uncommittedBlocks.Count();
                    }   
                    else if(uncommittedBlocks.Count() == fileBlocks) { 
                        startBlock = -1; //no need to redo the file
                    }
                    
                  
                    
                } 
                catch (StorageClientException) {}

                
                //get reader to read and encode portions of the file
                if(startBlock >= 0)
                {



                    using (FileStream fileStream = File.OpenRead(path))
                    {
                        byte[] buffer = new byte[2097152];

                        //if we are starting partially disgard thefile forward.
                        int blockIndex = 0;
                        int read = 0;
                        if (startBlock >= 1)
                        {
                            // Skips the bytes already held by uncommitted blocks. blockIndex is set to
                            // match, so block IDs continue from the right number.
                            fileStream.Seek(2097152L * startBlock, SeekOrigin.Begin);
                            blockIndex = startBlock;

                        }

                        do
                        {
                            //attempt fill a buffer equal to the predefined max block size 
                            read = fileStream.Read(buffer, 0, 2097152);

                            // With an empty file this breaks at once and an empty block list is
                            // committed.
                            if (read == 0)
                                break;

                            //md5 hash the buffer
                            string MD5 = GetHash(buffer, read);

                            //write the segment to the Blob
                            using (var ms = new MemoryStream(buffer, 0, read))
                            {
                                using (AutoResetEvent ev = new AutoResetEvent(false))
                                {
                                    // The block ID is the Base64 text of the 4-byte int blockIndex + 1
                                    // and the 8-byte stamp, so every ID has the same length. The
                                    // IDs are 1-based: block 0 gets the ID for 1. The commit list
                                    // below rebuilds IDs the same way.
                                    Exception failure = null;
                                    Blob.BeginPutBlock(Convert.ToBase64String(BitConverter.GetBytes(blockIndex + 1).Concat(stamp).ToArray()), ms, MD5,
                                        (result) =>
                                        {
                                            // A failure is kept and thrown once the wait ends, so the
                                            // file is not committed. The event is always set in
                                            // finally, so the waiting loop below always wakes.
                                            try
                                            {
                                                //check we wrote the file
                                                ((CloudBlockBlob)result.AsyncState).EndPutBlock(result);
                                            }
                                            catch (Exception e)
                                            {
                                                Debug.WriteLine(e.Message);
                                                failure = e;
                                            }
                                            finally
                                            {
                                                //request more data
                                                ev.Set();
                                            }

                                        },
                                        Blob);

                                    int prog;

                                    // Polls every 150 ms to report progress and check for cancel
                                    // until the put-block callback signals.
                                    while (true)
                                    {
                                        prog = 0;

                                        try
                                        {
                                            // Bytes in earlier blocks plus this block's stream
                                            // position, as a share of the file. Example: blockIndex 1,
                                            // position 1048576, length 5242880 gives 3145728 /
                                            // 5242880 = 60%. Any conversion failure leaves 0.
                                            prog = Convert.ToInt32(100 * ((Convert.ToDecimal(blockIndex * 2097152L + ms.Position)) / Convert.ToDecimal(fi.Length)));
                                        }
                                        catch
                                        {
                                        }

                                        if (progress != null)
                                        {
                                            progress.Invoke(prog, "Uploading...");
                                        }

                                        if (ev.WaitOne(150, false))
                                            break;

                                        if (cancel != null)
                                        {
                                            if (cancel.Invoke())
                                            {
                                                progress.Invoke(prog, "Aborting...");
                                                // Disposing the stream makes the pending put fail.
                                                // The code then waits for its callback, because the
                                                // event is disposed when the using block ends.
                                                ms.Dispose(); //forces exception in reader
                                                //clean up anyway
                                                ev.WaitOne();
                                                progress.Invoke(100, "Aborted");
                                                // Returning here skips PutBlockList, so the blocks
                                                // sent so far stay uncommitted and a later publish
                                                // can resume from them.
                                                return;
                                            }
                                        }

                                    }

                                    if (failure != null)
                                        throw failure;
                                }
                            }
                            blockIndex++;

                        } while (read > 0);

                    }
                }

                if(progress != null) { progress.Invoke(100, "Completing Upload.."); }

                //Get a list of parts that comprise the complete blob
                string[] parts = new string[fileBlocks];

                for(int i=0;i<fileBlocks;i++)
                {
                    // Must build IDs exactly as the upload does (i + 1, 4-byte int, stamp, Base64),
                    // or the commit names blocks that do not exist.
                    parts[i] = Convert.ToBase64String(BitConverter.GetBytes(i+1).Concat(stamp).ToArray());
                }
                
                //Write the azure block list, this builds the blob from the parts
                Blob.PutBlockList(parts);

                //Set MIME types based on the extension of the file for popular types, this ensures the blob is preview-able
                bool hasMIME = true;
                // The extension is lowercased, so ".JPG" matches too. Other extensions keep the
                // blob's default content type.
                switch (Path.GetExtension(path).ToLower())
                {

                    case ".jpg":
                    case ".jpeg":
                        Blob.Properties.ContentType = "image/jpeg";
                        break;
                    case ".png":
                        Blob.Properties.ContentType = "image/png";
                        break;
                    case ".wmv":
                    case ".asf":
                        Blob.Properties.ContentType = "video/x-ms-wmv";
                        break;
                    case ".mp3":
                        Blob.Properties.ContentType = "audio/mpeg";
                        break;
                    case ".html":
                    case ".htm":
                        Blob.Properties.ContentType = "text/html";
                        break;
                    case ".xap":
                        Blob.Properties.ContentType = "application/x-silverlight-app";
                        break;
                    default:
                        hasMIME = false;
                        break;
                }

                // The extra request is made only when a content type was set.
                if (hasMIME)
                    Blob.SetProperties();
                       

                if (progress != null) { progress.Invoke(100, "Upload Complete"); }
            }
            finally
            {
            }

        }

        /// <summary>
        /// Base64 text of the MD5 of buffer[0..count), as a block's Content-MD5 takes it. A new MD5
        /// instance is created for every block.
        /// </summary>
        private static string GetHash(byte[] buffer, int count)
        {

            using (MD5 md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(buffer, 0, count));
        }
    }
}
