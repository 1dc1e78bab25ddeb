// Stand-in: a small Google Cloud Storage JSON API server for this machine, holding buckets and
// objects in memory. It answers the calls the Google store of garretec.cloud.io makes through the
// Google.Cloud.Storage.V1 client (object get/download/upload/rewrite/delete/list, bucket list);
// the client reaches it through STORAGE_EMULATOR_HOST.
//
// usage: google-storage-stand-in --urls http://127.0.0.1:<port> [--bucket <name>]... [--project <id>]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GoogleStorageServer;

public class StoredObject
{
    public string Bucket = "";
    public string Name = "";
    public byte[] Data = Array.Empty<byte>();
    public string ContentType = "application/octet-stream";
    public DateTime Created;
    public DateTime Updated;
    public long Generation;
}

public class PendingUpload
{
    public string Bucket = "";
    public string Name = "";
    public string ContentType = "application/octet-stream";
    public MemoryStream Data = new();
}

public static class Program
{
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, StoredObject>> Buckets = new();
    static readonly ConcurrentDictionary<string, PendingUpload> Uploads = new();
    static long _generation;

    public static void Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "--bucket")
                Buckets.TryAdd(args[i + 1], new());

        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Run(async ctx =>
        {
            try
            {
                await Handle(ctx);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                await Error(ctx, 500, e.Message);
            }
        });
        app.Run();
    }

    static async Task Handle(HttpContext ctx)
    {
        var req = ctx.Request;
        // Object names come %2F-encoded inside one path segment, so the raw path is split first.
        string raw = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>()!.RawTarget;
        string[] seg = raw.Split('?')[0].Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        bool upload = seg.Length > 0 && seg[0] == "upload";
        if (upload) seg = seg[1..];
        // The client's emulator mode puts the JSON API at the root ("/b/...") rather than under
        // "/storage/v1"; both are taken.
        if (seg.Length > 0 && seg[0] == "b") seg = new[] { "storage", "v1" }.Concat(seg).ToArray();

        if (Environment.GetEnvironmentVariable("GCS_STAND_IN_TRACE") == "1") Console.Error.WriteLine($"{req.Method} {raw}");
        if (seg.Length < 3 || seg[0] != "storage" || seg[1] != "v1" || seg[2] != "b")
        {
            await Error(ctx, 404, "no such API");
            return;
        }

        // b
        if (seg.Length == 3 && req.Method == "GET")
        {
            var items = Buckets.Keys.OrderBy(x => x, StringComparer.Ordinal).Select(b => (JsonNode)BucketJson(b)).ToArray();
            await Json(ctx, 200, new JsonObject { ["kind"] = "storage#buckets", ["items"] = new JsonArray(items) });
            return;
        }

        if (!Buckets.TryGetValue(seg[3], out var bucket))
        {
            await Error(ctx, 404, $"The specified bucket does not exist: {seg[3]}");
            return;
        }

        // b/{bucket}
        if (seg.Length == 4 && req.Method == "GET")
        {
            await Json(ctx, 200, BucketJson(seg[3]));
            return;
        }

        if (seg.Length < 5 || seg[4] != "o")
        {
            await Error(ctx, 404, "no such API");
            return;
        }

        if (upload)
        {
            await Upload(ctx, seg[3], bucket);
            return;
        }

        // b/{bucket}/o
        if (seg.Length == 5 && req.Method == "GET")
        {
            string prefix = req.Query["prefix"].FirstOrDefault() ?? "";
            var items = bucket.Values.Where(o => o.Name.StartsWith(prefix, StringComparison.Ordinal))
                              .OrderBy(o => o.Name, StringComparer.Ordinal).Select(o => (JsonNode)ObjectJson(o)).ToArray();
            await Json(ctx, 200, new JsonObject { ["kind"] = "storage#objects", ["items"] = new JsonArray(items) });
            return;
        }

        string name = seg.Length > 5 ? seg[5] : "";
        bucket.TryGetValue(name, out var obj);

        // b/{bucket}/o/{object}/rewriteTo|copyTo/b/{bucket}/o/{object}
        if (seg.Length == 11 && req.Method == "POST" && (seg[6] == "rewriteTo" || seg[6] == "copyTo"))
        {
            if (obj == null || !Buckets.TryGetValue(seg[8], out var dest))
            {
                await Error(ctx, 404, "No such object or bucket");
                return;
            }

            var copy = Store(dest, seg[8], seg[10], obj.Data, obj.ContentType);
            if (seg[6] == "copyTo")
            {
                await Json(ctx, 200, ObjectJson(copy));
                return;
            }

            await Json(ctx, 200, new JsonObject
            {
                ["kind"] = "storage#rewriteResponse", ["done"] = true,
                ["totalBytesRewritten"] = copy.Data.Length.ToString(), ["objectSize"] = copy.Data.Length.ToString(),
                ["resource"] = ObjectJson(copy)
            });
            return;
        }

        if (seg.Length != 6)
        {
            await Error(ctx, 404, "no such API");
            return;
        }

        if (obj == null)
        {
            await Error(ctx, 404, $"No such object: {seg[3]}/{name}");
            return;
        }

        switch (req.Method)
        {
            case "GET" when req.Query["alt"] == "media":
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentType = obj.ContentType;
                ctx.Response.Headers["x-goog-hash"] = $"crc32c={Crc32C(obj.Data)},md5={Convert.ToBase64String(MD5.HashData(obj.Data))}";
                ctx.Response.ContentLength = obj.Data.Length;
                await ctx.Response.Body.WriteAsync(obj.Data);
                return;
            case "GET":
                await Json(ctx, 200, ObjectJson(obj));
                return;
            case "DELETE":
                bucket.TryRemove(name, out _);
                ctx.Response.StatusCode = 204;
                return;
            default:
                await Error(ctx, 405, "method not allowed");
                return;
        }
    }

    /// <summary>
    /// upload/storage/v1/b/{bucket}/o with uploadType media, multipart or resumable (started by
    /// POST, sent by PUT to the Location handed back, in one or more pieces).
    /// </summary>
    static async Task Upload(HttpContext ctx, string bucketName, ConcurrentDictionary<string, StoredObject> bucket)
    {
        var req = ctx.Request;
        string uploadType = req.Query["uploadType"].FirstOrDefault() ?? "media";
        var body = new MemoryStream();
        // The client gzips the JSON metadata it sends.
        await (req.Headers.ContentEncoding == "gzip" ? new System.IO.Compression.GZipStream(req.Body, System.IO.Compression.CompressionMode.Decompress) : req.Body).CopyToAsync(body);

        if (uploadType == "resumable" && req.Method == "POST")
        {
            var meta = body.Length > 0 ? JsonNode.Parse(body.ToArray()) : null;
            var pending = new PendingUpload
            {
                Bucket = bucketName,
                Name = meta?["name"]?.GetValue<string>() ?? req.Query["name"].FirstOrDefault() ?? "",
                ContentType = meta?["contentType"]?.GetValue<string>() ?? req.Headers["X-Upload-Content-Type"].FirstOrDefault() ?? "application/octet-stream",
            };
            string id = Guid.NewGuid().ToString("N");
            Uploads[id] = pending;
            ctx.Response.Headers.Location = $"{req.Scheme}://{req.Host}/upload/storage/v1/b/{Uri.EscapeDataString(bucketName)}/o?uploadType=resumable&upload_id={id}";
            ctx.Response.StatusCode = 200;
            return;
        }

        if (uploadType == "resumable")
        {
            string id = req.Query["upload_id"].FirstOrDefault() ?? "";
            if (!Uploads.TryGetValue(id, out var pending))
            {
                await Error(ctx, 404, "No such upload");
                return;
            }

            // Content-Range: "bytes first-last/total", "bytes */total" or "bytes first-last/*"
            string range = req.Headers.ContentRange.FirstOrDefault() ?? "";
            string total = range.Contains('/') ? range[(range.LastIndexOf('/') + 1)..] : "*";
            body.Position = 0;
            await body.CopyToAsync(pending.Data);

            if (total != "*" && pending.Data.Length >= long.Parse(total))
            {
                Uploads.TryRemove(id, out _);
                await Json(ctx, 200, ObjectJson(Store(bucket, pending.Bucket, pending.Name, pending.Data.ToArray(), pending.ContentType)));
                return;
            }

            ctx.Response.StatusCode = 308;
            if (pending.Data.Length > 0)
                ctx.Response.Headers.Range = $"bytes=0-{pending.Data.Length - 1}";
            return;
        }

        if (uploadType == "multipart")
        {
            // multipart/related: a JSON part with the metadata, then the content part
            var boundary = "--" + req.ContentType!.Split("boundary=")[1].Trim('"');
            byte[] all = body.ToArray();
            var parts = SplitParts(all, boundary);
            var meta = JsonNode.Parse(parts[0]);
            await Json(ctx, 200, ObjectJson(Store(bucket, bucketName, meta?["name"]?.GetValue<string>() ?? "", parts[1],
                meta?["contentType"]?.GetValue<string>() ?? "application/octet-stream")));
            return;
        }

        await Json(ctx, 200, ObjectJson(Store(bucket, bucketName, req.Query["name"].FirstOrDefault() ?? "", body.ToArray(),
            req.ContentType ?? "application/octet-stream")));
    }

    /// <summary>
    /// The bodies of a multipart/related message, each without its part headers.
    /// </summary>
    static List<byte[]> SplitParts(byte[] all, string boundary)
    {
        var result = new List<byte[]>();
        byte[] marker = System.Text.Encoding.ASCII.GetBytes(boundary);
        int start = all.AsSpan().IndexOf(marker);
        while (start >= 0)
        {
            int from = start + marker.Length;
            int next = all.AsSpan(from).IndexOf(marker);
            if (next < 0) break;
            var part = all.AsSpan(from, next);
            int headerEnd = part.IndexOf("\r\n\r\n"u8);
            var content = part[(headerEnd + 4)..];
            if (content.EndsWith("\r\n"u8)) content = content[..^2];
            result.Add(content.ToArray());
            start = from + next;
        }

        return result;
    }

    static StoredObject Store(ConcurrentDictionary<string, StoredObject> bucket, string bucketName, string name, byte[] data, string contentType)
    {
        var now = DateTime.UtcNow;
        var obj = new StoredObject
        {
            Bucket = bucketName, Name = name, Data = data, ContentType = contentType,
            Created = now, Updated = now, Generation = Interlocked.Increment(ref _generation)
        };
        bucket[name] = obj;
        return obj;
    }

    static JsonObject BucketJson(string name) => new()
    {
        ["kind"] = "storage#bucket", ["id"] = name, ["name"] = name, ["location"] = "US", ["storageClass"] = "STANDARD"
    };

    static JsonObject ObjectJson(StoredObject o) => new()
    {
        ["kind"] = "storage#object",
        ["id"] = $"{o.Bucket}/{o.Name}/{o.Generation}",
        ["name"] = o.Name,
        ["bucket"] = o.Bucket,
        ["generation"] = o.Generation.ToString(),
        ["metageneration"] = "1",
        ["contentType"] = o.ContentType,
        ["size"] = o.Data.Length.ToString(),
        ["md5Hash"] = Convert.ToBase64String(MD5.HashData(o.Data)),
        ["crc32c"] = Crc32C(o.Data),
        ["storageClass"] = "STANDARD",
        ["timeCreated"] = o.Created.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
        ["updated"] = o.Updated.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
    };

    static Task Json(HttpContext ctx, int status, JsonNode node)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=UTF-8";
        return ctx.Response.WriteAsync(node.ToJsonString());
    }

    static Task Error(HttpContext ctx, int status, string message) =>
        Json(ctx, status, new JsonObject
        {
            ["error"] = new JsonObject
            {
                ["code"] = status, ["message"] = message,
                ["errors"] = new JsonArray(new JsonObject { ["message"] = message, ["reason"] = status == 404 ? "notFound" : "invalid" })
            }
        });

    /// <summary>
    /// CRC-32C (Castagnoli) of the data, big-endian, base64, as the API reports it.
    /// </summary>
    static string Crc32C(byte[] data)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78 : crc >> 1;
        }

        crc ^= 0xFFFFFFFF;
        return Convert.ToBase64String(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
    }
}
