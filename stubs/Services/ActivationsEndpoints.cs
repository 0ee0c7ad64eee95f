// Stand-in for the Activations licence server: activate/encrypted/licenses and
// deactivate/encrypted/licenses. It never grants or releases a licence: every well-formed request
// is refused in the key=value reply form the client parses, with a fixed message that holds nothing of
// the request (a sent value with line breaks could otherwise add keys to the reply); a form missing a
// required field gets 400.
namespace StubServices;

public static class ActivationsEndpoints
{
    private static readonly string[] LicenseFields = ["EncryptedCustomer", "EncryptedPin", "ComputerID", "Version", "Edition"];
    private static readonly string[] DeactivationFields = ["EncryptedCustomer", "EncryptedPin", "ComputerID", "Version", "EncryptedUnlockCode"];

    public static void MapActivations(this WebApplication app)
    {
        app.MapPost("activate/encrypted/licenses", (HttpRequest request) =>
            RefuseAsync(request, LicenseFields, "No license available for this edition."));
        app.MapPost("deactivate/encrypted/licenses", (HttpRequest request) =>
            RefuseAsync(request, DeactivationFields, "No activation found for this computer."));
    }

    private static async Task<IResult> RefuseAsync(HttpRequest request, string[] required, string message)
    {
        if (!request.HasFormContentType)
            return Results.BadRequest("Expected a multipart form.");
        var form = await request.ReadFormAsync();
        var missing = required.FirstOrDefault(f => string.IsNullOrEmpty(form[f]));
        if (missing != null)
            return Results.BadRequest($"Missing field {missing}.");
        return Results.Text($"Success=0\r\nMessage={message}\r\n", "text/plain");
    }
}
