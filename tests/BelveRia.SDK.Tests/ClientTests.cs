/*
 * Drives the BelveRia SDK clients end to end against the in-process StubServer: projects, SSE job
 * events, auto-linking, count-anything, a validation error and a failed job. StandIn starts the
 * server once for the class and uploads images through the file service client, returning the ids
 * that later requests name. Test images are blank PNGs built at chosen sizes, so tests can check
 * that reported widths and heights come from the image sent.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;
using BelveRia.SDK.Clients;
using BelveRia.SDK.Models.AutoLinking;
using BelveRia.SDK.Models.Common;
using BelveRia.SDK.Models.CountAnything;
using BelveRia.SDK.Models.Project;
using BelveRia.SDK.Models.Sse;
using FileService.SDK.Services;
using Microsoft.AspNetCore.Builder;
using StubServices;

namespace BelveRia.SDK.Tests;

/// <summary>The AI API stand-in, started once; images named by id are uploaded to its file service first, as the app does.</summary>
public sealed class StandIn : IAsyncLifetime
{
    private WebApplication? _app;
    public string Url { get; private set; } = "";

    /// <summary>
    /// Port 0 lets the OS pick a free port; Url can only be read after start, once the bound
    /// address is known.
    /// </summary>
    public async Task InitializeAsync()
    {
        _app = await StubServer.StartAsync();
        Url = _app.BaseUrl();
    }

    public async Task DisposeAsync() => await _app!.StopAsync();

    /// <summary>
    /// The file service endpoints answer 401 without a bearer header, hence the token; the returned
    /// id is parsed as a GUID by the auto-linking test.
    /// </summary>
    public async Task<string> AddFileAsync(byte[] content)
    {
        using var fileService = new FileServiceClient(Url);
        fileService.SetBearerToken("test-token");
        return await fileService.UploadFileAsync(ClientTests.WriteTemp(content, ".png"));
    }

    /// <summary>A blank greyscale PNG of the given size.</summary>
    public static byte[] Png(int width, int height)
    {
        // The eight-byte PNG signature comes first, then chunks, each laid out as length, type,
        // data and CRC.
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        // The length counts only the data, while the CRC-32 (reflected polynomial 0xEDB88320,
        // start all ones, inverted at the end) covers type plus data.
        void Chunk(string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (var b in body)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            var buf = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(buf, data.Length); png.Write(buf);
            png.Write(body);
            BinaryPrimitives.WriteUInt32BigEndian(buf, ~crc); png.Write(buf);
        }
        // Width and height are big-endian, then bit depth 8; the remaining bytes stay zero,
        // selecting greyscale, deflate, the standard filter method and no interlacing.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;
        Chunk("IHDR", header);
        // Each row is one filter byte of 0 plus one byte per pixel, so 640 by 480 needs (640 + 1)
        // * 480 = 307,680 zero bytes; the ZLibStream is disposed before ToArray so its final block
        // is written.
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Fastest, leaveOpen: true))
            z.Write(new byte[(width + 1) * height]);
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", []);
        return png.ToArray();
    }
}

public class ClientTests(StandIn standIn) : IClassFixture<StandIn>
{
    private BoostClient Boost() { var c = new BoostClient(standIn.Url); c.SetBearerToken("test-token"); return c; }
    private SseEventService Sse() { var c = new SseEventService(standIn.Url); c.SetBearerToken("test-token"); return c; }

    internal static string WriteTemp(byte[] content, string ext)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ext);
        File.WriteAllBytes(path, content);
        return path;
    }

    [Fact]
    public async Task Project_from_an_image_comes_back_with_its_parsed_result()
    {
        // The result must echo 1600 and 1000, which shows the size is read from the PNG header.
        const int w = 1600, h = 1000;
        using var boost = Boost();
        using var created = await boost.CreateProjectAsync(WriteTemp(StandIn.Png(w, h), ".png"), new ProjectOptions { Linear = true, AutoScale = true });
        var id = created.RootElement.GetProperty("project_id").GetGuid();

        using var status = await boost.GetProjectAsync(id);
        Assert.Equal("Complete", status.RootElement.GetProperty("status").GetString());
        var result = await boost.GetProjectResultAsync(id);

        Assert.NotNull(result);
        Assert.Equal((id, ProcessType.Complete, w, h), (result.ProjectId, result.Status, result.ImageWidth, result.ImageHeight));
        Assert.All(result.Predictions, p => Assert.Equal(ProcessType.Linear, p.ProcessType));
        Assert.NotEmpty(result.Predictions.SelectMany(p => p.Points));
        Assert.NotNull(result.Scale?.FloatValue);
        // An id never created must give null rather than throw.
        Assert.Null(await boost.GetProjectResultAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task Sse_yields_progress_first_and_the_wait_returns_the_final_event()
    {
        using var boost = Boost();
        using var sse = Sse();
        using var created = await boost.CreateProjectAsync(WriteTemp(StandIn.Png(640, 480), ".png"),
            new ProjectOptions { Linear = true, Ceiling = true, UseSseService = true });
        var jobId = created.RootElement.GetProperty("job_id").GetString()!;

        var events = new List<SseEvent>();
        // The subscription is read to its end first, so WaitForCompletionAsync must still return
        // the final event after the stream has closed.
        await foreach (var e in sse.SubscribeAsync(jobId)) events.Add(e);
        var final = await sse.WaitForCompletionAsync(jobId);

        Assert.True(events.Count > 2);
        // events[..^1] skips the last event, so only the earlier ones must be progress; the final
        // state is checked through the wait.
        Assert.All(events[..^1], e => Assert.Equal((SseEventType.Progress, JobStatus.IN_PROGRESS), (e.EventType, e.Status)));
        Assert.NotNull(final);
        Assert.Equal((SseEventType.Result, JobStatus.COMPLETED, jobId), (final.EventType, final.Status, final.JobId));
        // The final event's project_id equals the job id, which is why the failed-job test can
        // pass a job id as a project id.
        Assert.Equal(jobId, final.Data!.Value.GetProperty("project_id").GetString());
        Assert.Equal(JobStatus.COMPLETED, (await sse.GetJobDetailsAsync(jobId)).Status);
    }

    [Fact]
    public async Task Auto_linking_round_trip_returns_sections_and_symbols_for_the_files_sent()
    {
        using var boost = Boost();
        // Images are uploaded first so their ids exist in the file service store; sheet name and
        // number both take the label.
        var files = new[] { ("A-101", await standIn.AddFileAsync(StandIn.Png(900, 600))), ("A-201", await standIn.AddFileAsync(StandIn.Png(700, 700))) }
            .Select(f => new AutoLinkingFileInfo { Id = Guid.Parse(f.Item2), SheetName = f.Item1, SheetNumber = f.Item1 }).ToList();
        var clientJobId = Guid.NewGuid();

        var started = await boost.CreateAutoLinkingJobAsync(new AutoLinkingInitiationRequest { ClientJobId = clientJobId, FileIdList = files });
        var result = await boost.GetAutoLinkingResultsAsync(started.AsyncJobId!.Value.ToString());

        Assert.Equal(clientJobId, started.ClientJobId);
        Assert.Equal(AutoLinkingProjectStatus.COMPLETED, result.Status);
        // Sections and symbols come back one per file in the order sent, each section named after
        // its sheet.
        Assert.Equal(files.Select(f => (f.Id.ToString(), f.SheetName)), result.Sections!.Select(s => (s.FileId, s.Sections.Single().SectionName)));
        Assert.Equal((900, 600), (result.Sections![0].ImageWidth, result.Sections[0].ImageHeight));
        Assert.Equal(files.Select(f => f.Id.ToString()), result.Symbols!.Select(s => s.FileId));
    }

    [Fact]
    public async Task Count_anything_submit_returns_the_sse_ids_whose_results_hold_the_matches()
    {
        using var client = new CountAnythingClient(standIn.Url);
        client.SetBearerToken("test-token");
        using var sse = Sse();
        var plans = new[] { await standIn.AddFileAsync(StandIn.Png(1000, 800)), await standIn.AddFileAsync(StandIn.Png(500, 400)) };

        var reply = await client.SubmitAsync(new CountAnythingRequest
        {
            PlanImages = [.. plans], ReferenceImage = plans[0], ReferenceCoords = [0.3, 0.4, 0.05, 0.05]
        });

        Assert.False(string.IsNullOrEmpty(reply.BulkSseId));
        // FileSseIds holds one single-key dictionary per plan, in submission order, mapping the
        // plan id to the SSE id of its own job.
        Assert.Equal(plans, reply.FileSseIds.Select(d => d.Keys.Single()));
        var final = await sse.WaitForCompletionAsync(reply.FileSseIds[0][plans[0]]);
        // The final event's Data deserializes to the child result, whose count must match the
        // predictions listed.
        var child = final!.Data!.Value.Deserialize<CountAnythingChildResult>()!;
        Assert.Equal(plans[0], child.ImageName);
        Assert.Equal(child.PredictionsCount, child.Predictions.Count);
        Assert.All(child.Predictions, p => Assert.Equal(4, p.BBox.Count));
    }

    [Fact]
    public async Task A_422_reply_surfaces_its_validation_details()
    {
        using var client = new CountAnythingClient(standIn.Url);
        client.SetBearerToken("test-token");

        // Three coordinates instead of four is the case expected to be refused with 422; the
        // detail's loc path names the field second, and the message includes the joined path.
        var ex = await Assert.ThrowsAsync<BelveRiaApiException>(() => client.SubmitAsync(new CountAnythingRequest
        {
            PlanImages = ["x"], ReferenceImage = "y", ReferenceCoords = [0.5, 0.5, 0.1]
        }));

        Assert.Equal(HttpStatusCode.UnprocessableEntity, ex.StatusCode);
        Assert.Equal("ref_coords", ex.ValidationError!.Detail!.Single().Loc[1].GetString());
        Assert.Contains("body.ref_coords", ex.Message);
    }

    [Fact]
    public async Task A_page_the_service_cannot_read_ends_in_a_failed_job_with_its_reason()
    {
        using var boost = Boost();
        using var sse = Sse();
        // Text bytes saved as .jpg, so the extension alone cannot make the file pass as an image.
        using var created = await boost.CreateProjectAsync(WriteTemp("not an image"u8.ToArray(), ".jpg"), new ProjectOptions { Linear = true, UseSseService = true });
        var jobId = created.RootElement.GetProperty("job_id").GetString()!;

        var final = await sse.WaitForCompletionAsync(jobId);
        var result = await boost.GetProjectResultAsync(Guid.Parse(jobId));

        Assert.Equal((SseEventType.Error, JobStatus.FAILED), (final!.EventType, final.Status));
        Assert.Contains("not a PNG or JPEG", final.Message);
        // The stored result mirrors the SSE error: status Failed, the same message as its error,
        // and no predictions.
        Assert.Equal((ProcessType.Failed, final.Message), (result!.Status, result.Error));
        Assert.Empty(result.Predictions);
    }
}
