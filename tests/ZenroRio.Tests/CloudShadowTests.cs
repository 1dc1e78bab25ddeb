using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using GrpcDotNetNamedPipes;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json;
using Sentinel.Proto;
using Xunit;

namespace ZenroRio.Tests;

/// <summary>
/// s3 and azureblob shadows against local stores on loopback: s3rver and Azurite (npm, .ci/install).
/// </summary>
public class CloudShadowTests
{
    private const string AzuriteKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static Process Store(string program, string arguments, int port)
    {
        var store = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardOutput = true, UseShellExecute = false })!;
        for (var i = 0; i < 600; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return store;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException(program + " did not start");
    }

    [Fact]
    public async Task S3_and_azure_blob_shadows_answer_sizes_and_read_their_blocks()
    {
        var data = new byte[3_000_000];
        new Random(7).NextBytes(data);
        var key = "disk-" + Guid.NewGuid().ToString("N") + ".vhd";
        var folder = Path.Combine(Path.GetTempPath(), "zenrorio-stores-" + Guid.NewGuid().ToString("N"));
        int s3Port = FreePort(), azPort = FreePort();
        using var s3rver = Store("s3rver", $"-d {folder}/s3 -a 127.0.0.1 -p {s3Port} --silent --configure-bucket disks", s3Port);
        using var azurite = Store("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {azPort} --location {folder}/az --silent --skipApiVersionCheck --loose", azPort);
        try
        {
            var s3Url = $"http://127.0.0.1:{s3Port}";
            var s3 = new AmazonS3Client(new BasicAWSCredentials("S3RVER", "S3RVER"), new AmazonS3Config
            {
                ServiceURL = s3Url, ForcePathStyle = true, RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED
            });
            await s3.PutObjectAsync(new PutObjectRequest { BucketName = "disks", Key = key, InputStream = new MemoryStream(data), UseChunkEncoding = false });

            var azConnection = $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={AzuriteKey};BlobEndpoint=http://127.0.0.1:{azPort}/devstoreaccount1;";
            var container = CloudStorageAccount.Parse(azConnection).CreateCloudBlobClient().GetContainerReference("azdisks");
            await container.CreateIfNotExistsAsync();
            await container.GetBlockBlobReference(key).UploadFromByteArrayAsync(data, 0, data.Length);

            using var sentinel = new Sentinel();
            Assert.Equal($"Remote path read was: {key}.", sentinel.Ask(JsonConvert.SerializeObject(new
            {
                Kind = "s3", BucketName = "disks", RemotePath = key, LocalPath = "/shadows/s3.vhd", Region = "us-east-1",
                AwsAccessKey = "S3RVER", AwsSecretKey = "S3RVER", AwsServiceUrl = s3Url
            })));
            Assert.Equal($"Remote path read was: {key}.", sentinel.Ask(JsonConvert.SerializeObject(new
            {
                Kind = "azureblob", AzureCredential = azConnection, AzureBlobContainerName = "azdisks", RemotePath = key, LocalPath = "/shadows/az.vhd"
            })));
            Assert.Equal("3000000", sentinel.Ask("size:/shadows/s3.vhd"));
            Assert.Equal("3000000", sentinel.Ask("size:/shadows/az.vhd"));

            var client = new global::Sentinel.Proto.Sentinel.SentinelClient(new NamedPipeChannel(".", $"ZenroRio_{sentinel.Process.Id}"));
            var cache = new System.Runtime.Caching.FileCache(Path.Combine(Path.GetTempPath(), "DiskShadowData"), false, TimeSpan.FromMinutes(30));
            foreach (var (shadow, store) in new[] { ("/shadows/s3.vhd", "disks"), ("/shadows/az.vhd", "azdisks") })
            {
                var started = await client.CacheBlocksAsync(new CacheBlocksRequest { LocalPath = shadow, CacheAll = true, BandwidthLimitKbps = ulong.MaxValue });
                PreCacheJobInfoReply job;
                do
                {
                    await Task.Delay(200);
                    job = await client.GetPreCacheJobInfoAsync(new PreCacheJobInfoMessage { JobId = started.JobId });
                } while (job.Running);

                Assert.False(job.Error, job.ErrorMessage);
                Assert.Equal(100f, job.ProgressPercent);
                var lastBlock = $"{ZenroRio.DiskShadow.DiskShadowHelper.CalculateHash(store + key)}-{"1".PadLeft(20, '0')}-0002097152";
                Assert.Equal(data[2097152..2097252], cache.GetBytes(lastBlock, 0, 100));
            }
        }
        finally
        {
            s3rver.Kill();
            azurite.Kill();
        }
    }
}
