using System.Security.Cryptography;
using System.Text;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// Encrypts the unlock code for the licence server, which alone holds the private key. The public
/// key comes from the settings file; none ships, so a deployment must set its own.
/// </summary>
public static class CodeEncryptor
{
    /// <summary>The licence server's RSA public key (PEM), set from settings at start-up.</summary>
    public static string? PublicKeyPem { get; set; }

    /// <summary>RSA-OAEP (SHA-256) of the UTF-8 text, as base64.</summary>
    /// <exception cref="InvalidOperationException">No public key is configured.</exception>
    public static string Encrypt(string plain)
    {
        if (string.IsNullOrWhiteSpace(PublicKeyPem))
        {
            throw new InvalidOperationException(
                "No licence server public key is configured (LicenseServerPublicKey in appsettings.json), so the unlock code cannot be encrypted for deactivation.");
        }

        using var rsa = RSA.Create();
        rsa.ImportFromPem(PublicKeyPem);
        var cipher = rsa.Encrypt(Encoding.UTF8.GetBytes(plain), RSAEncryptionPadding.OaepSHA256);
        return Convert.ToBase64String(cipher);
    }
}
