// Stand-in routes for the resumable file store: begin an upload, send chunks at the server's
// offset, and file the bytes under their SHA-256 once it checks out.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace OdooStandIn;

public sealed partial class StandInServer
{
    private const int ChunkBytes = 64 * 1024;

    private sealed class Upload
    {
        public required string Id, Sha256;
        public long Size;
        public MemoryStream Data = new();
    }

    private readonly Dictionary<string, Upload> _uploads = new();
    private readonly Dictionary<string, byte[]> _files = new();

    private byte[]? CompleteFile(string sha) => _files.GetValueOrDefault(sha.ToLowerInvariant());

    private void MapFiles(WebApplication app)
    {
        app.MapPost("/api/v1/sync/file/begin", async (HttpRequest req) =>
        {
            var body = await BodyAsync(req);
            var sha = ((string?)body["sha256"] ?? "").ToLowerInvariant();
            var size = (long?)body["size"] ?? -1;
            if (sha.Length != 64 || size < 0) return Error(400, "invalid_request", "sha256 and size are required.");
            lock (_gate)
            {
                if (_files.ContainsKey(sha))
                    return Results.Json(new JsonObject { ["status"] = "complete", ["upload_id"] = "", ["next_offset"] = size, ["chunk_bytes"] = ChunkBytes });
                var upload = _uploads.Values.FirstOrDefault(u => u.Sha256 == sha && u.Size == size);
                if (upload is null)
                {
                    upload = new Upload { Id = Token(), Sha256 = sha, Size = size };
                    _uploads[upload.Id] = upload;
                }
                return Results.Json(new JsonObject { ["status"] = "uploading", ["upload_id"] = upload.Id, ["next_offset"] = upload.Data.Length, ["chunk_bytes"] = ChunkBytes });
            }
        });

        app.MapPut("/api/v1/sync/file/{id}", async (string id, long offset, HttpRequest req) =>
        {
            using var buffer = new MemoryStream();
            await req.Body.CopyToAsync(buffer);
            var chunk = buffer.ToArray();
            lock (_gate)
            {
                if (!_uploads.TryGetValue(id, out var upload)) return Error(404, "not_found", "No such upload.");
                if (chunk.Length > ChunkBytes)
                    return Error(413, "chunk_too_large", "The chunk is too large.", new JsonObject { ["chunk_bytes"] = ChunkBytes });
                if (offset == 0 && upload.Data.Length > 0) upload.Data.SetLength(0);
                if (offset != upload.Data.Length)
                    return Error(409, "offset_mismatch", "The chunk does not start where the upload stands.", new JsonObject { ["next_offset"] = upload.Data.Length });
                if (upload.Data.Length + chunk.Length > upload.Size)
                    return Error(413, "chunk_too_large", "The chunk goes past the declared size.", new JsonObject { ["max_bytes"] = upload.Size });
                upload.Data.Write(chunk);
                if (upload.Data.Length < upload.Size)
                    return Results.Json(new JsonObject { ["next_offset"] = upload.Data.Length, ["status"] = "uploading" });

                var bytes = upload.Data.ToArray();
                var actual = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                if (actual != upload.Sha256)
                {
                    upload.Data.SetLength(0);
                    return Error(409, "hash_mismatch", "The bytes do not match the declared SHA-256.", new JsonObject { ["next_offset"] = 0 });
                }
                _uploads.Remove(id);
                _files[actual] = bytes;
                return Results.Json(new JsonObject { ["next_offset"] = bytes.Length, ["status"] = "complete", ["sha256"] = actual });
            }
        });
    }
}
