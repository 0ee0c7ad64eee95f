namespace ObvaVo.AITools.App.Models;

/// <summary>
/// The host's encrypted customer and PIN plus its version and edition, as the licence server's
/// licence and deactivation calls expect them.
/// </summary>
public sealed record EncryptedActivationCredentials(string EncryptedCustomer, string EncryptedPin, string Version, string? Edition);
