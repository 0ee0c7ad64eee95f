// Stand-in for the Activations licence server: activate/encrypted/licenses and
// deactivate/encrypted/licenses. It never grants or releases a licence: every well-formed request
// is refused in the key=value reply form the client parses; a form missing a required field gets 400.
namespace StubServices;

public static class ActivationsEndpoints
{
    private static readonly string[] LicenseFields = ["EncryptedCustomer", "EncryptedPin", "ComputerID", "Version", "Edition"];
    private static readonly string[] DeactivationFields = ["EncryptedCustomer", "EncryptedPin", "ComputerID", "Version", "EncryptedUnlockCode"];

    public static void MapActivations(this WebApplication app)
    {
        app.MapPost("activate/encrypted/licenses", (HttpRequest request) =>
            RefuseAsync(request, LicenseFields, form => $"No license available for edition {form["Edition"]} on computer {form["ComputerID"]}."));
        app.MapPost("deactivate/encrypted/licenses", (HttpRequest request) =>
            RefuseAsync(request, DeactivationFields, form => $"No activation found for computer {form["ComputerID"]}."));
    }

    private static async Task<IResult> RefuseAsync(HttpRequest request, string[] required, Func<IFormCollection, string> message)
    {
        if (!request.HasFormContentType)
            return Results.BadRequest("Expected a multipart form.");
        var form = await request.ReadFormAsync();
        var missing = required.FirstOrDefault(f => string.IsNullOrEmpty(form[f]));
        if (missing != null)
            return Results.BadRequest($"Missing field {missing}.");
        return Results.Text($"Success=0\r\nMessage={message(form)}\r\n", "text/plain");
    }
}
