/*
 * Stores and reads secrets through the Win32 Cred* functions by P/Invoke. The public token methods
 * map onto the private Read, Write and Delete helpers; a refresh token sits under the given target
 * plus RefreshSuffix, so "app" gives "app:refresh". A missing credential is not an error: Read
 * returns null and Delete does nothing. Any other failure throws a Win32Exception carrying the
 * system error code.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Keeps the tokens in the Windows Credential Manager as generic credentials of the current user,
/// so they are protected by the user's logon and survive restarts. The refresh token lives under
/// its own target beside the token.
/// </summary>
public sealed class WindowsCredentialStore : ICredentialStore
{
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    /// <summary>
    /// Win32's ERROR_NOT_FOUND, which the Cred functions report when no credential has the target.
    /// </summary>
    private const int ErrorNotFound = 1168;
    private const string RefreshSuffix = ":refresh";

    /// <summary>
    /// Fields must stay in this order with sequential layout and Unicode strings, because the
    /// struct is marshalled to and from the native credential record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    /// <summary>
    /// On success the system allocates the credential, so Read must always release it with
    /// CredFree.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    public string? GetToken(string targetName) => Read(targetName);

    public string? GetRefreshToken(string targetName) => Read(targetName + RefreshSuffix);

    public void SaveTokens(string targetName, string token, string refreshToken)
    {
        Write(targetName, token);
        // An empty refresh token removes any stored one, so GetRefreshToken cannot return a stale
        // refresh token beside a new token.
        if (string.IsNullOrEmpty(refreshToken))
            Delete(targetName + RefreshSuffix);
        else
            Write(targetName + RefreshSuffix, refreshToken);
    }

    public void DeleteTokens(string targetName)
    {
        // Both deletes tolerate a missing entry, so calling this again, or with no refresh token
        // stored, does not throw.
        Delete(targetName);
        Delete(targetName + RefreshSuffix);
    }

    private static string? Read(string target)
    {
        if (!CredRead(target, CredTypeGeneric, 0, out var pointer))
        {
            var error = Marshal.GetLastWin32Error();
            // Null means the credential does not exist, while an existing credential with an empty
            // blob reads as an empty string.
            if (error == ErrorNotFound) return null;
            throw new Win32Exception(error, $"Reading credential '{target}' failed.");
        }

        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(pointer);
            // An empty blob returns early, so nothing is copied from the blob pointer.
            if (credential.CredentialBlobSize == 0) return string.Empty;
            var blob = new byte[credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, blob, 0, blob.Length);
            return Encoding.UTF8.GetString(blob);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    private static void Write(string target, string secret)
    {
        // UTF-8 rather than UTF-16 keeps a token within the credential blob's 2,560-byte limit.
        var blob = Encoding.UTF8.GetBytes(secret);
        // At least one byte is allocated so an empty secret still has a valid buffer, while
        // CredentialBlobSize stays 0.
        var buffer = Marshal.AllocHGlobal(Math.Max(blob.Length, 1));
        try
        {
            Marshal.Copy(blob, 0, buffer, blob.Length);
            var credential = new CREDENTIAL
            {
                Type = CredTypeGeneric,
                TargetName = target,
                CredentialBlobSize = blob.Length,
                CredentialBlob = buffer,
                Persist = CredPersistLocalMachine,
                UserName = Environment.UserName,
            };
            if (!CredWrite(ref credential, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"Writing credential '{target}' failed.");
        }
        finally
        {
            // The unmanaged buffer is freed once CredWrite returns, whether the write succeeded or
            // threw.
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static void Delete(string target)
    {
        if (!CredDelete(target, CredTypeGeneric, 0))
        {
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNotFound)
                throw new Win32Exception(error, $"Deleting credential '{target}' failed.");
        }
    }
}
