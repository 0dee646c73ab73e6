// Stand-in for the crystal server's /S3Access (temporary keys for a signed-in user) and for Amazon S3 object uploads:
// PUT /{bucket}/{key} (path style, by the AWS SDK or a pre-signed URL with any query) stores the body under s3/{bucket}/{key};
// a large file comes as a multipart upload (POST ?uploads, PUT ?partNumber&uploadId, POST ?uploadId), joined on completion.
using System.Security.Cryptography;
using System.Text;
using GarvoNia.DataLogging.API.ServiceModel;
using static CloudStandIn.ServiceStackJson;

namespace CloudStandIn;

public static class S3StandIn
{
    public static void Map(WebApplication app, OidcProvider oidc, Settings settings, string folder)
    {
        foreach (var bucket in settings.Buckets)
            Directory.CreateDirectory(Path.Combine(folder, bucket));
        app.MapPost("/S3Access", async (HttpRequest r) =>
        {
            var request = await Read<S3AccessRequest>(r);
            if (oidc.UserOf(request?.JwtRequestToken ?? Bearer(r)) == null)
                return Results.Unauthorized();
            return Dto(new S3AccessResponse { AccessKeyId = "ASIA" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)), SecretAccessKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(30)), SessionToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(48)) });
        });
        app.MapPut("/{bucket}/{**key}", async (string bucket, string key, HttpRequest r) =>
        {
            if (!Directory.Exists(Path.Combine(folder, bucket)))
                return Results.Text($"<Error><Code>NoSuchBucket</Code><Message>The specified bucket does not exist</Message><BucketName>{bucket}</BucketName></Error>", "application/xml", statusCode: 404);
            var body = new MemoryStream();
            await r.Body.CopyToAsync(body);
            var content = IsAwsChunked(r) ? Unchunk(body.ToArray()) : body.ToArray();
            var file = r.Query.ContainsKey("uploadId") ? Path.Combine(folder, ".uploads", r.Query["uploadId"], r.Query["partNumber"]) : Path.Combine(folder, bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            await File.WriteAllBytesAsync(file, content);
            app.Logger.LogInformation("S3 PUT {Bucket}/{Key}: {Length} bytes{Chunked}", bucket, key, content.Length, IsAwsChunked(r) ? " (aws-chunked)" : "");
            r.HttpContext.Response.Headers.ETag = $"\"{Convert.ToHexString(MD5.HashData(content)).ToLowerInvariant()}\"";
            return Results.Ok();
        });
        app.MapPost("/{bucket}/{**key}", (string bucket, string key, HttpRequest r) =>
        {
            if (!Directory.Exists(Path.Combine(folder, bucket)))
                return Results.Text($"<Error><Code>NoSuchBucket</Code><Message>The specified bucket does not exist</Message><BucketName>{bucket}</BucketName></Error>", "application/xml", statusCode: 404);
            const string ns = "xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"";
            if (r.Query.ContainsKey("uploads"))
                return Results.Text($"<InitiateMultipartUploadResult {ns}><Bucket>{bucket}</Bucket><Key>{key}</Key><UploadId>{Guid.NewGuid():N}</UploadId></InitiateMultipartUploadResult>", "application/xml");
            var parts = Path.Combine(folder, ".uploads", r.Query["uploadId"]);
            var file = Path.Combine(folder, bucket, key);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var joined = File.Create(file))
                foreach (var part in Directory.GetFiles(parts).OrderBy(f => int.Parse(Path.GetFileName(f))))
                    using (var input = File.OpenRead(part))
                        input.CopyTo(joined);
            Directory.Delete(parts, true);
            app.Logger.LogInformation("S3 multipart upload {Bucket}/{Key} completed", bucket, key);
            return Results.Text($"<CompleteMultipartUploadResult {ns}><Bucket>{bucket}</Bucket><Key>{key}</Key><ETag>\"{Guid.NewGuid():N}\"</ETag></CompleteMultipartUploadResult>", "application/xml");
        });
    }

    private static bool IsAwsChunked(HttpRequest r) =>
        r.Headers["x-amz-content-sha256"].ToString().StartsWith("STREAMING-") || r.Headers.ContentEncoding.ToString().Contains("aws-chunked");

    /// <summary>aws-chunked body: "{hex size}[;chunk-signature=...]\r\n{data}\r\n" repeated, ending with size 0 and optional trailers.</summary>
    private static byte[] Unchunk(byte[] body)
    {
        var result = new MemoryStream();
        var position = 0;
        while (true)
        {
            var lineEnd = body.AsSpan(position).IndexOf("\r\n"u8) + position;
            var size = Convert.ToInt32(Encoding.ASCII.GetString(body, position, lineEnd - position).Split(';')[0], 16);
            if (size == 0)
                return result.ToArray();
            result.Write(body, lineEnd + 2, size);
            position = lineEnd + 2 + size + 2;
        }
    }
}
