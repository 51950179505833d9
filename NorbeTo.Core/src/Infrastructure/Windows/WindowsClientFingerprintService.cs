using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using NorbeTo.Core.Fingerprints;

namespace NorbeTo.Infrastructure.Windows;

/// <summary>
/// Identifies this machine to the server by a SHA-256 hash of the Windows machine GUID, so the
/// GUID itself never leaves the machine. Without a readable GUID the machine name is hashed.
/// </summary>
public sealed class WindowsClientFingerprintService : IClientFingerprintService
{
    private readonly Lazy<string> _fingerprint = new(Compute);

    public string GetFingerprint() => _fingerprint.Value;

    private static string Compute()
    {
        var source = ReadMachineGuid() ?? System.Environment.MachineName;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
    }

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            // The 64-bit view, so a 32-bit process reads the same value as a 64-bit one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }
}
