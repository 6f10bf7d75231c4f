/*
 * Exercises the blob publishing plug-in end to end against a local storage endpoint: settings are
 * loaded and saved as XML strings, files are written to a temporary folder, and published blobs
 * are read back over anonymous HTTP. xUnit builds a new instance for each test, so each test gets
 * a fresh container name and folder, and Dispose removes the folder. Publisher returns a plug-in
 * whose job settings already point at that container, so PerformPublish can run straight after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;
using WABSPublisherForExpressionEncoder;
using Xunit;

// The plug-in keeps the account in shared user settings, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests : IDisposable
{
    const string Account = "devstoreaccount1";
    const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    const string Endpoint = "http://127.0.0.1:10000/devstoreaccount1";
    /// <summary>
    /// 2097152 is 2 * 1024 * 1024, the block size the resume test stages with; a 5 MiB file spans
    /// blocks of 2, 2 and 1 MiB.
    /// </summary>
    const int Block = 2097152;

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so the name holds only lowercase
    /// letters, digits and one hyphen.
    /// </summary>
    readonly string container = "test-" + Guid.NewGuid().ToString("N");
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// Sends no credentials, so a successful read shows the container was made publicly readable.
    /// </summary>
    readonly HttpClient anonymous = new HttpClient();

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// A null value gets no element at all, which lets a test load a job that omits settings; an
    /// empty string still yields an empty element pair.
    /// </summary>
    static string Job(string key, string name, string endpoint, string containerName, string cdn)
    {
        var values = new[] { ("AccountSharedKey", key), ("AccountName", name), ("BlobStorageEndpoint", endpoint), ("ContainerName", containerName), ("CDNEndpoint", cdn) };
        return "<WindowsAzureBlobPublisherPlugin>" + string.Concat(values.Where(v => v.Item2 != null).Select(v => "<" + v.Item1 + ">" + v.Item2 + "</" + v.Item1 + ">")) + "</WindowsAzureBlobPublisherPlugin>";
    }

    static void Load(Action<XmlReader> load, string xml)
    {
        // Fragment conformance lets a test load XML without a single document root, as the UI
        // settings test does.
        using (XmlReader reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }))
            load(reader);
    }

    static string Save(Action<XmlWriter> save)
    {
        StringBuilder text = new StringBuilder();
        // Omitting the declaration lets the saved text be compared directly with strings built by
        // Job.
        using (XmlWriter writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            save(writer);
        return text.ToString();
    }

    WindowsAzureBlobPublisherPlugin Publisher()
    {
        WindowsAzureBlobPublisherPlugin plugin = new WindowsAzureBlobPublisherPlugin();
        Load(plugin.LoadJobSettings, Job(Key, Account, Endpoint, container, ""));
        return plugin;
    }

    string WriteFile(string name, byte[] bytes)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    static byte[] RandomBytes(int length, int seed)
    {
        byte[] bytes = new byte[length];
        // A fixed seed gives the same bytes on every run, and distinct seeds give the different
        // contents the resume test needs.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    Task<HttpResponseMessage> Get(string name)
    {
        return anonymous.GetAsync(Endpoint + "/" + container + "/" + name);
    }

    [Fact]
    public void JobSettingsRoundTripKeepOmittedValuesAndNeedTheRoot()
    {
        WindowsAzureBlobPublisherPlugin first = new WindowsAzureBlobPublisherPlugin();
        string job = Job("key1", "name1", "http://endpoint1", "container1", "http://cdn1");
        Load(first.LoadJobSettings, job);
        string saved = Save(first.SaveJobSettings);
        Assert.Equal(job, saved);

        WindowsAzureBlobPublisherPlugin second = new WindowsAzureBlobPublisherPlugin();
        Load(second.LoadJobSettings, saved);
        Assert.Equal(job, Save(second.SaveJobSettings));

        // Endpoint and container are omitted here; the expected output shows they keep the values
        // loaded before.
        Load(second.LoadJobSettings, Job("key2", "name2", null, null, "http://cdn2"));
        Assert.Equal(Job("key2", "name2", "http://endpoint1", "container1", "http://cdn2"), Save(second.SaveJobSettings));

        // Job settings under a different root element are rejected with XmlException.
        Assert.Throws<XmlException>(() => Load(second.LoadJobSettings, "<Other><AccountName>x</AccountName></Other>"));
    }

    [Fact]
    public void UISettingsRoundTripAndTolerateAMissingRoot()
    {
        WindowsAzureBlobPublisherPlugin first = new WindowsAzureBlobPublisherPlugin();
        string ui = Job("key3", "name3", "http://endpoint3", "container3", "http://cdn3");
        Load(first.LoadUISettings, ui);
        WindowsAzureBlobPublisherPlugin second = new WindowsAzureBlobPublisherPlugin();
        Load(second.LoadUISettings, Save(first.SaveUISettings));
        Assert.Equal(ui, Save(second.SaveUISettings));

        string inner = Job("key4", "name4", "http://endpoint4", "container4", "http://cdn4");
        // UI settings stripped of their root still load, and saving writes the root back.
        Load(second.LoadUISettings, inner.Replace("<WindowsAzureBlobPublisherPlugin>", "").Replace("</WindowsAzureBlobPublisherPlugin>", ""));
        Assert.Equal(inner, Save(second.SaveUISettings));
    }

    [Fact]
    public void TheAccountIsSavedForTheNextPluginButNotTheContainer()
    {
        Load(new WindowsAzureBlobPublisherPlugin().LoadJobSettings, Job("key5", "name5", "http://endpoint5", "container5", "http://cdn5"));
        // A second, fresh plug-in saves the account loaded by the first, but an empty container,
        // written as a self-closing element.
        Assert.Equal(Job("key5", "name5", "http://endpoint5", "", "http://cdn5").Replace("<ContainerName></ContainerName>", "<ContainerName />"), Save(new WindowsAzureBlobPublisherPlugin().SaveJobSettings));
    }

    [Fact]
    public async Task PublishUploadsFilesWithTheirContentTypes()
    {
        WindowsAzureBlobPublisherPlugin empty = new WindowsAzureBlobPublisherPlugin();
        Load(empty.LoadJobSettings, Job(Key, Account, Endpoint, "", ""));
        // An empty container name fails the publish with a plain Exception carrying this message.
        Assert.Equal("Invalid container name", Assert.Throws<Exception>(() => empty.PerformPublish(folder, new[] { WriteFile("a.wmv", new byte[1]) })).Message);

        var files = new Dictionary<string, (byte[] Bytes, string Type)>
        {
            // The 5 MiB clip needs three blocks; the expected types show the extension match
            // ignores case and an unknown extension gets application/octet-stream.
            ["clip.wmv"] = (RandomBytes(5 * 1024 * 1024, 1), "video/x-ms-wmv"),
            ["Default.HTML"] = (Encoding.UTF8.GetBytes("<html></html>"), "text/html"),
            ["notes.txt"] = (Encoding.UTF8.GetBytes("notes"), "application/octet-stream"),
        };
        WindowsAzureBlobPublisherPlugin plugin = Publisher();
        List<string> reports = new List<string>();
        plugin.Progress += (message, percent) => reports.Add(message);
        plugin.PerformPublish(folder, files.Select(f => WriteFile(f.Key, f.Value.Bytes)).ToArray());

        foreach (var file in files)
        {
            HttpResponseMessage response = await Get(file.Key);
            Assert.Equal(file.Value.Bytes, await response.Content.ReadAsByteArrayAsync());
            Assert.Equal(file.Value.Type, response.Content.Headers.ContentType.MediaType);
            Assert.Contains("Publishing " + file.Key + " (Upload Complete) 100%", reports);
        }
        // The final report must be a completed upload, so no later message follows the last file.
        Assert.EndsWith("(Upload Complete) 100%", reports.Last());
    }

    [Fact]
    public async Task PublishResumesFromStagedBlocksOfTheSameFileOnly()
    {
        byte[] bytes = RandomBytes(5 * 1024 * 1024, 2);
        byte[] other = RandomBytes(bytes.Length, 3);
        string[] paths = { WriteFile("partial.wmv", bytes), WriteFile("whole.wmv", bytes), WriteFile("reencoded.wmv", bytes) };
        // Stages blocks directly, without committing them, to imitate an interrupted earlier
        // publish.
        BlobContainerClient staging = new BlobContainerClient(new Uri(Endpoint + "/" + container), new StorageSharedKeyCredential(Account, Key));
        staging.Create();
        void Stage(string name, int blocks, long ticks)
        {
            // Each block ID is the Base64 of a four-byte index starting at 1 followed by eight
            // bytes of ticks, and the data comes from other, so reused blocks show up in the
            // result; Math.Min cuts the third block to 1 MiB.
            for (int i = 0; i < blocks; i++)
                staging.GetBlockBlobClient(name).StageBlock(Convert.ToBase64String(BitConverter.GetBytes(i + 1).Concat(BitConverter.GetBytes(ticks)).ToArray()), new MemoryStream(other, i * Block, Math.Min(Block, other.Length - i * Block)));
        }
        Stage("partial.wmv", 1, File.GetLastWriteTimeUtc(paths[0]).Ticks);
        Stage("whole.wmv", 3, File.GetLastWriteTimeUtc(paths[1]).Ticks);
        // One tick before the file's write time, so these staged blocks must not match and the
        // whole file is uploaded from disk.
        Stage("reencoded.wmv", 3, File.GetLastWriteTimeUtc(paths[2]).Ticks - 1);

        Publisher().PerformPublish(folder, paths);

        // Only the one staged block is kept: the first 2 MiB come from other and the remaining 3
        // MiB from the file.
        Assert.Equal(other.Take(Block).Concat(bytes.Skip(Block)), await (await Get("partial.wmv")).Content.ReadAsByteArrayAsync());
        // All three staged blocks match, so the blob holds other's bytes rather than the file's.
        Assert.Equal(other, await (await Get("whole.wmv")).Content.ReadAsByteArrayAsync());
        Assert.Equal(bytes, await (await Get("reencoded.wmv")).Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task CancelLeavesTheRemainingFilesUnpublished()
    {
        WindowsAzureBlobPublisherPlugin plugin = Publisher();
        // Cancels at the first progress report, which comes during the first file.
        plugin.Progress += (message, percent) => plugin.Cancel();
        plugin.PerformPublish(folder, new[] { WriteFile("first.wmv", RandomBytes(5 * 1024 * 1024, 4)), WriteFile("second.wmv", new byte[10]) });
        // NotFound shows the second file was never committed.
        Assert.Equal(HttpStatusCode.NotFound, (await Get("second.wmv")).StatusCode);
    }
}
