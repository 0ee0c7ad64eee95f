/*
 * Form fields for a deactivation call. The required members must be set when the object is
 * created, while Edition and Date are sent only when non-empty.
 */
namespace Activations.SDK.Models;

public class EncryptedDeactivationLicensesRequest
{
    public required string EncryptedCustomer { get; init; }

    public required string EncryptedPin { get; init; }

    public required string ComputerID { get; init; }

    public required string Version { get; init; }

    public required string EncryptedUnlockCode { get; init; }

    public string? Edition { get; init; }

    public string? Date { get; init; }
}
