using System;
using System.IO;

namespace App.Security;

/// <summary>Translates system folder paths between the WOW64 and native views.</summary>
public static class SystemPathRedirector
{
    /// <summary>For a 32-bit process on 64-bit Windows, maps a System32 path to its sysnative form.</summary>
    public static string MapToNativeSystemPath(string path)
    {
        var system32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), LiteralStrings.cJ());
        // The mapping applies only to a 32-bit process on 64-bit Windows, and only to System32
        // itself or paths below it.
        if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess
            && (path.Equals(system32, StringComparison.OrdinalIgnoreCase) || path.StartsWith(system32 + LiteralStrings.cj(), StringComparison.OrdinalIgnoreCase)))
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), LiteralStrings.cK()) + path[system32.Length..];
        return path;
    }
    /// <summary>Maps a sysnative path back to its System32 form.</summary>
    public static string MapToWow64SystemPath(string path)
    {
        // This direction has no bitness check and does not map the bare sysnative folder, only
        // paths below it.
        var sysnative = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), LiteralStrings.cK());
        return path.StartsWith(sysnative + LiteralStrings.cj(), StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), LiteralStrings.cJ()) + path[sysnative.Length..]
            : path;
    }
}
