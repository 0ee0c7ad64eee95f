using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// The machine id sent to the licence server as ComputerID. It must be the same on every run, or
/// the server would see each run as a new computer and a seat could not be released.
/// </summary>
public static class ComputerIdGenerator
{
    /// <summary>A hash of the operating system's machine GUID; null when the machine has none readable.</summary>
    public static string? Generate()
    {
        try
        {
            var machineId = ReadMachineId();
            if (string.IsNullOrWhiteSpace(machineId)) return null;
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(machineId.Trim()));
            return Convert.ToHexString(hash, 0, 16);
        }
        catch
        {
            return null;
        }
    }

    private static string? ReadMachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            // The 64-bit view: a 32-bit process would otherwise be redirected to a key without the GUID.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }

        const string machineIdPath = "/etc/machine-id";
        return File.Exists(machineIdPath) ? File.ReadAllText(machineIdPath) : null;
    }
}
