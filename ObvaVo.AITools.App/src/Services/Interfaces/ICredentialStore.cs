namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Abstraction over the Windows Credential Manager for storing activation tokens.
/// </summary>
public interface ICredentialStore
{
    /// <summary>
    /// Reads the stored access token for the given target name.
    /// Returns null if no credential exists for that target.
    /// </summary>
    string? GetToken(string targetName);

    /// <summary>
    /// Reads the stored refresh token for the given target name.
    /// Returns null if no credential exists for that target.
    /// </summary>
    string? GetRefreshToken(string targetName);

    /// <summary>
    /// Stores both tokens under the given target name, overwriting any previous entry.
    /// </summary>
    void SaveTokens(string targetName, string token, string refreshToken);

    /// <summary>
    /// Removes the credential entry for the given target name.
    /// </summary>
    void DeleteTokens(string targetName);
}
