// Stand-in for the BelveRia AI API, on the routes BelveRia.SDK's BoostClient, CountAnythingClient
// and SseEventService call. Every answer is computed from the
// request: the page image's size and the options asked for (BelveRiaImages), the files and sheet
// names listed, the reference box. An image it cannot read (not a PNG or JPEG, or a file id the
// file service does not hold) fails its job with the reason. Jobs finish when they are created;
// their event streams replay the progress, then the result or error.
using System.Collections.Concurrent;
using System.Text.Json;

namespace StubServices;

/// <summary>
/// Keeps every project, link result and job in in-memory dictionaries for the life of the process,
/// and finishes each job inside the request that creates it. AddJob stores that job's progress
/// frames and end frame under the id the client later polls on the jobs routes or streams from the
/// events route. A project's status lookup also reads the error from the job stored under the
/// project's own id, so CreateProject has to register both together.
/// </summary>
public static class BelveRiaEndpoints
{
    private sealed record Job(string Id, DateTimeOffset CreatedAt, List<(string Name, object Body)> Frames, string Status, object? Result, string? Error);

    private sealed record Project(Guid Id, string Status, object Result);

    private static readonly string[] ProjectKinds = ["linear", "double_wall", "footprint", "net_area", "ceiling", "window", "count"];

    public static void MapBelveRia(this WebApplication app)
    {
        var jobs = new ConcurrentDictionary<string, Job>();
        var projects = new ConcurrentDictionary<Guid, Project>();
        var links = new ConcurrentDictionary<string, object>();

        // The API takes any bearer token (the licence server's session token); without one it answers 401.
        var api = app.MapGroup("/").AddEndpointFilter(async (context, next) =>
            context.HttpContext.Request.Headers.Authorization.ToString() is { } auth
                && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && auth.Length > 7
                ? await next(context)
                : Results.Json(new { detail = "Not authenticated" }, statusCode: 401));

        // A job whose steps are already known: one progress frame per step, then its end.
        Job AddJob(string id, List<(string Message, object? Data)> steps, object? result, string? error)
        {
            var status = error == null ? "COMPLETED" : "FAILED";
            var frames = steps.Select((s, i) => ("progress", (object)new
            {
                job_id = id, status = "IN_PROGRESS", progress = Math.Round(100.0 * (i + 1) / (steps.Count + 1), 1), message = s.Message, data = s.Data
            })).ToList();
            frames.Add(error == null
                ? ("result", new { job_id = id, status, progress = 100.0, message = "Done", data = result })
                : ("error", new { job_id = id, status, progress = 100.0, message = error, data = (object?)null }));
            var job = new Job(id, DateTimeOffset.UtcNow, frames, status, result, error);
            jobs[id] = job;
            return job;
        }

        IResult CreateProject(byte[]? image, string name, JsonElement options)
        {
            bool Asked(string key) => options.ValueKind == JsonValueKind.Object
                && options.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;

            var id = Guid.NewGuid();
            var size = image == null ? null : BelveRiaImages.Size(image);
            string? error = image == null ? $"File {name} was not found."
                : size == null ? $"Could not read the page image {name}: it is not a PNG or JPEG image." : null;
            var (w, h) = size ?? (0, 0);
            var steps = new List<(string, object?)> { ($"Received {name}" + (size != null ? $" ({w}x{h})" : ""), null) };
            var predictions = new List<object>();
            if (size != null)
            {
                steps.AddRange(ProjectKinds.Where(Asked).Select(k => ($"Detected {k}", (object?)null)));
                predictions = BelveRiaImages.Predictions(w, h, Asked);
            }
            var status = error == null ? "Complete" : "Failed";
            var result = new
            {
                project_id = id, status, error, image_width = w, image_height = h,
                scale = size != null && Asked("auto_scale") ? BelveRiaImages.Scale(w, h) : null,
                predictions
            };
            projects[id] = new Project(id, status, result);
            AddJob(id.ToString(), steps, new { project_id = id }, error);
            return Results.Json(new { project_id = id, status, job_id = Asked("use_sse_service") ? id.ToString() : null });
        }

        api.MapPost("/projects", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType || (await request.ReadFormAsync()) is not { } form || form.Files["file"] is not { } file)
                return Invalid("file", "Field required", "missing");
            JsonElement options = default;
            if (form["options"].ToString() is { Length: > 0 } text)
            {
                try { options = JsonDocument.Parse(text).RootElement; }
                catch (JsonException ex) { return Invalid("options", $"Invalid JSON: {ex.Message}", "json_invalid"); }
            }
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            return CreateProject(buffer.ToArray(), file.FileName, options);
        });

        api.MapPost("/projects/by-file-id", (JsonElement body) =>
            body.TryGetProperty("file_id", out var fileId) && fileId.GetString() is { Length: > 0 } id
                ? CreateProject(BelveRiaImages.FileContent(id), id, body.TryGetProperty("options", out var o) ? o : default)
                : Invalid("file_id", "Field required", "missing"));

        api.MapGet("/projects/{id:guid}", (Guid id) => projects.TryGetValue(id, out var p)
            ? Results.Json(new { project_id = p.Id, status = p.Status, error = jobs[id.ToString()].Error })
            : Results.NotFound());

        api.MapGet("/projects/{id:guid}/result", (Guid id) =>
            projects.TryGetValue(id, out var p) ? Results.Json(p.Result) : Results.NotFound());

        api.MapPost("/auto-linking/jobs", (JsonElement body) =>
        {
            var files = body.TryGetProperty("file_id_list", out var list) && list.ValueKind == JsonValueKind.Array
                ? list.EnumerateArray().ToList() : [];
            if (files.Count == 0)
                return Invalid("file_id_list", "List should have at least 1 item", "too_short");

            var sheets = files.Select(f => (
                Id: f.GetProperty("id").GetString()!,
                Name: f.TryGetProperty("sheet_name", out var n) ? n.GetString() ?? "" : "",
                Number: f.TryGetProperty("sheet_number", out var s) ? s.GetString() ?? "" : "")).ToList();
            var read = sheets.Select(s => BelveRiaImages.FileContent(s.Id) is { } bytes ? BelveRiaImages.Size(bytes) : null).ToList();
            var ok = Enumerable.Range(0, sheets.Count).Where(i => read[i] != null).ToList();

            // One section per readable sheet, a box in its lower-right corner; on each sheet one
            // symbol per other readable sheet, pointing at that sheet's section.
            var sections = ok.Select(i =>
            {
                var (w, h) = read[i]!.Value;
                double min = Math.Min(w, h), mx = 0.05 * min / w, my = 0.05 * min / h, sx = 0.3 * min / w, sy = 0.3 * min / h;
                return new
                {
                    file_id = sheets[i].Id, filename = sheets[i].Name, image_width = w, image_height = h,
                    sections = new[] { new { id = $"section-{i + 1}", section_name = sheets[i].Name, section_number = $"{i + 1}",
                        coordinates = new { x1 = 1 - mx - sx, y1 = 1 - my - sy, x2 = 1 - mx, y2 = 1 - my } } }
                };
            }).ToList();
            var symbols = ok.Select(i => new
            {
                file_id = sheets[i].Id, filename = sheets[i].Name, image_width = read[i]!.Value.Width, image_height = read[i]!.Value.Height,
                symbols = ok.Where(j => j != i).Select((j, k) => new
                {
                    id = $"S{i + 1}-{j + 1}", coordinates = new { x = (k + 1.0) / ok.Count, y = 0.5 },
                    section_link = $"section-{j + 1}", page_link = sheets[j].Number
                }).ToList()
            }).ToList();

            var failures = Enumerable.Range(0, sheets.Count).Where(i => read[i] == null)
                .Select(i => $"{sheets[i].Name}: file {sheets[i].Id} is missing or not an image").ToList();
            var status = failures.Count == 0 ? "COMPLETED" : ok.Count > 0 ? "PARTIAL" : "FAILED";
            var message = failures.Count == 0 ? $"Linked {ok.Count} sheet(s)" : string.Join("; ", failures);
            var asyncJobId = Guid.NewGuid();
            var result = new { async_job_id = asyncJobId.ToString(), message, status, sections, symbols };
            links[asyncJobId.ToString()] = result;
            AddJob(asyncJobId.ToString(),
                sheets.Select((s, i) => ((read[i] != null ? "Read sheet " : "Could not read sheet ") + s.Name, (object?)null)).ToList(),
                result, status == "FAILED" ? message : null);

            return Results.Json(new
            {
                client_job_id = body.TryGetProperty("client_job_id", out var c) ? c.GetGuid() : Guid.Empty,
                async_job_id = asyncJobId, message = $"Linking {sheets.Count} sheet(s)"
            });
        });

        api.MapGet("/auto-linking/jobs/{id}", (string id) =>
            links.TryGetValue(id, out var r) ? Results.Json(r) : Results.NotFound());

        api.MapPost("/count-anything", (JsonElement body) =>
        {
            var plans = body.TryGetProperty("plan_imgs", out var p) && p.ValueKind == JsonValueKind.Array
                ? p.EnumerateArray().Select(e => e.GetString() ?? "").ToList() : [];
            if (plans.Count == 0)
                return Invalid("plan_imgs", "List should have at least 1 item", "too_short");
            var box = body.TryGetProperty("ref_coords", out var r) && r.ValueKind == JsonValueKind.Array
                ? r.EnumerateArray().Select(e => e.GetDouble()).ToArray() : [];
            if (box.Length != 4 || box.Any(v => v < 0 || v > 1) || box[2] <= 0 || box[3] <= 0)
                return Invalid("ref_coords", "Expected (cx, cy, w, h), each within 0..1, with w and h above 0", "value_error");

            var refImage = body.TryGetProperty("ref_img", out var ri) ? ri.GetString() ?? "" : "";
            var reference = BelveRiaImages.FileContent(refImage) is { } refBytes ? BelveRiaImages.Size(refBytes) : null;
            var includeText = body.TryGetProperty("include_text", out var it) && it.ValueKind == JsonValueKind.True;
            var bulkId = Guid.NewGuid().ToString();

            var children = plans.Select(plan =>
            {
                var sseId = Guid.NewGuid().ToString();
                var size = BelveRiaImages.FileContent(plan) is { } bytes ? BelveRiaImages.Size(bytes) : null;
                var matches = size is { } s ? BelveRiaImages.Matches(s.Width, s.Height, reference, box, includeText) : [];
                var error = size == null ? $"Plan image {plan} is missing or not an image." : null;
                var child = new
                {
                    image_name = plan, status = error == null ? "completed" : "failed", predictions_count = matches.Count,
                    predictions = matches, processing_time = Math.Round((size?.Width ?? 0) * (double)(size?.Height ?? 0) / 1e8, 3),
                    batch_id = bulkId, job_id = sseId, processed_at = DateTimeOffset.UtcNow.ToString("O"), error
                };
                AddJob(sseId, [($"Searching {plan}", null)], child, error);
                return (Plan: plan, SseId: sseId, Child: child);
            }).ToList();

            var anyRead = children.Any(c => c.Child.error == null);
            AddJob(bulkId, children.Select(c => ($"Finished {c.Plan}", (object?)c.Child)).ToList(),
                children.Select(c => c.Child).ToList(), anyRead ? null : "No plan image could be read.");

            return Results.Json(new
            {
                bulk_sse_id = bulkId,
                file_sse_ids = children.Select(c => new Dictionary<string, string> { [c.Plan] = c.SseId }).ToList()
            });
        });

        api.MapGet("/jobs/{id}", (string id) => jobs.TryGetValue(id, out var j)
            ? Results.Json(new { job_id = j.Id, status = j.Status, progress = 100.0, result = j.Result, error = j.Error, created_at = j.CreatedAt })
            : Results.NotFound());

        api.MapGet("/jobs/{id}/events", async (string id, HttpContext context) =>
        {
            if (!jobs.TryGetValue(id, out var job))
            {
                context.Response.StatusCode = 404;
                return;
            }
            context.Response.ContentType = "text/event-stream";
            foreach (var (name, frame) in job.Frames)
            {
                await context.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(frame)}\n\n", context.RequestAborted);
                await context.Response.Body.FlushAsync(context.RequestAborted);
                // Frames are paced a little, as a working job's would be, so a reader sees them arrive one by one.
                await Task.Delay(20, context.RequestAborted);
            }
        });
    }

    /// <summary>A 422 in the API's validation body: where in the request, what is wrong, and the error kind.</summary>
    private static IResult Invalid(string field, string message, string type) =>
        Results.Json(new { detail = new[] { new { loc = new object[] { "body", field }, msg = message, type } } }, statusCode: 422);
}
