/*
 * Form fields for an activation call. ComputerName is the only optional field, and it is left out
 * of the form when empty.
 */
namespace Activations.SDK.Models;

public class EncryptedLicensesRequest
{
    public required string EncryptedCustomer { get; init; }

    public required string EncryptedPin { get; init; }

    public required string ComputerID { get; init; }

    public required string Version { get; init; }

    public required string Edition { get; init; }

    public string? ComputerName { get; init; }
}
