/*
 * Tests FileServiceClient against a stub file server that StubServerFixture starts once for the
 * test class. Each test builds a client with a bearer token, writes bytes into its own temporary
 * folder, uploads the file and then asks the server about it by the returned id. The fixture sets
 * App in InitializeAsync and stops it in DisposeAsync, so App can be read only between those two
 * calls.
 */
using FileService.SDK.Services;
using Microsoft.AspNetCore.Builder;

namespace FileService.SDK.Tests;

public sealed class StubServerFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;

    public async Task InitializeAsync() => App = await StubServices.StubServer.StartAsync();

    public Task DisposeAsync() => App.StopAsync();
}

public class FileServiceClientTests(StubServerFixture server) : IClassFixture<StubServerFixture>, IDisposable
{
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    private static readonly byte[] Jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00, 0xFF, 0xD9];

    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own folder; Dispose
    /// deletes it along with every file Write put there.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("fileservice-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private FileServiceClient Client()
    {
        // The base URL comes from the running fixture app, and the token is set before any call so
        // that every request carries it.
        var client = new FileServiceClient(StubServices.StubServer.BaseUrl(server.App));
        client.SetBearerToken("test-token");
        return client;
    }

    private string Write(string name, byte[] data)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public async Task UploadedImage_DetailsComeBackById()
    {
        using var client = Client();
        var id = await client.UploadFileAsync(Write("page.jpg", Jpeg));
        Assert.True(Guid.TryParse(id, out _));
        var details = await client.GetFileDetailsAsync(id);
        Assert.NotNull(details);
        // The size must match the byte count written, Jpeg.LongLength, and the file name must come
        // back exactly as it was uploaded.
        Assert.Equal((id, "page.jpg", Jpeg.LongLength), (details.Id, details.FileName, details.Size));
    }

    [Fact]
    public async Task UnknownId_GivesNull()
    {
        using var client = Client();
        Assert.Null(await client.GetFileDetailsAsync(Guid.NewGuid().ToString()));
    }

    [Fact]
    public async Task WaitForClean_TrueForImageFalseForEicar()
    {
        using var client = Client();
        var image = await client.UploadFileAsync(Write("page.jpg", Jpeg));
        // The Eicar text's ASCII bytes are appended after the same JPEG bytes under a .jpg name,
        // so only the content separates the two uploads for WaitForCleanAsync.
        var eicar = await client.UploadFileAsync(Write("page2.jpg", [.. Jpeg, .. System.Text.Encoding.ASCII.GetBytes(Eicar)]));
        Assert.True(await client.WaitForCleanAsync(image));
        Assert.False(await client.WaitForCleanAsync(eicar));
    }
}
