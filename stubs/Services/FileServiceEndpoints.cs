// Stand-in for the file service: POST files (multipart field "file") stores an upload in memory
// and answers its details with a new GUID id; GET files/{id} answers them, 404 when unknown. Both
// need a bearer token. Each upload is scanned after it is stored, on its own task: a file holding
// the EICAR test string is "infected", anything else "clean"; until then the status is "pending".
using System.Collections.Concurrent;
using System.Text;

namespace StubServices;

public static class FileServiceEndpoints
{
    private static readonly byte[] Eicar = Encoding.ASCII.GetBytes(@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");

    private sealed class StoredFile(string name, byte[] data)
    {
        public string Name { get; } = name;
        public byte[] Data { get; } = data;
        public volatile string ScanStatus = "pending";
    }

    // One store for every started instance (ids are GUIDs), so stand-ins started side by side in one
    // process all answer from it.
    private static readonly ConcurrentDictionary<Guid, StoredFile> files = new();

    /// <summary>The stored bytes of a file id, or null; the AI API stand-in reads images named by file id through it, as the real API fetches them from the file service.</summary>
    public static byte[]? Content(string id) => Guid.TryParse(id, out var guid) && files.TryGetValue(guid, out var file) ? file.Data : null;

    public static void MapFileService(this WebApplication app)
    {

        app.MapPost("files", async (HttpRequest request) =>
        {
            if (!HasBearer(request))
                return Results.Unauthorized();
            if (!request.HasFormContentType || (await request.ReadFormAsync()).Files["file"] is not { } upload)
                return Results.BadRequest("Expected a multipart form with a \"file\" part.");
            using var buffer = new MemoryStream();
            await upload.CopyToAsync(buffer);
            var id = Guid.NewGuid();
            var stored = new StoredFile(upload.FileName, buffer.ToArray());
            files[id] = stored;
            _ = Task.Run(() => stored.ScanStatus = stored.Data.AsSpan().IndexOf(Eicar) >= 0 ? "infected" : "clean");
            return Results.Json(Details(id, stored, "pending"));
        });

        app.MapGet("files/{id}", (HttpRequest request, string id) =>
        {
            if (!HasBearer(request))
                return Results.Unauthorized();
            return Guid.TryParse(id, out var guid) && files.TryGetValue(guid, out var stored)
                ? Results.Json(Details(guid, stored, stored.ScanStatus))
                : Results.NotFound($"No file {id}.");
        });
    }

    private static bool HasBearer(HttpRequest request) =>
        request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal);

    private static object Details(Guid id, StoredFile file, string scanStatus) =>
        new { id = id.ToString(), file_name = file.Name, size = file.Data.LongLength, scan_status = scanStatus };
}
