/*
 * Builds the OS text from the registry product name plus DisplayVersion, the runtime's OS version
 * and the OS architecture. When the name cannot be read (off Windows, a missing key or value, or
 * an access error), it falls back to RuntimeInformation.OSDescription followed by the
 * architecture.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NorbeTo.Core.SystemInfo;

namespace NorbeTo.Infrastructure.Windows;

/// <summary>
/// Describes the operating system for support tickets, e.g. "Windows 11 Pro 23H2 (10.0.22631,
/// X64)".
/// </summary>
public sealed class WindowsOsInfoService : IOsInfoService
{
    public string GetOsInfo()
    {
        var version = System.Environment.OSVersion.Version;
        var architecture = RuntimeInformation.OSArchitecture;
        var name = ReadProductName();
        return name is null
            ? $"{RuntimeInformation.OSDescription} ({architecture})"
            : $"{name} ({version}, {architecture})";
    }

    private static string? ReadProductName()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // A missing key or a ProductName that is not a string returns null, which selects the
            // fallback text.
            if (key?.GetValue("ProductName") is not string product)
                return null;

            // The registry still says "Windows 10" on Windows 11, whose builds start at 22000.
            if (System.Environment.OSVersion.Version.Build >= 22000)
                product = product.Replace("Windows 10", "Windows 11");

            // "Windows 11 Pro" with a DisplayVersion of "23H2" gives "Windows 11 Pro 23H2";
            // without DisplayVersion, the product name is used alone.
            return key.GetValue("DisplayVersion") is string display ? $"{product} {display}" : product;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Only these three exception types are caught here; any other exception propagates to
            // the caller of GetOsInfo.
            return null;
        }
    }
}
