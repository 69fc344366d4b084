/*
 * Reads and writes an executable's autostart command in the registry Run keys. The machine-wide
 * entry is only checked, while the per-user entry can be checked, added or removed. Both per-user
 * methods compare against BuildCommand's output, so a value written by SetUserAutorun is what
 * IsUserAutorunEnabled recognises, ignoring case.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace App.Security;

/// <summary>Reads and writes the agent's autostart entry under CurrentVersion\Run.</summary>
public static class AutorunRegistry
{
    /// <summary>Checks the machine-wide Run entry.</summary>
    public static bool IsMachineAutorunEnabled(string exePath)
    {
        try
        {
            // Opens the 64-bit view explicitly, so a 32-bit process reads the native key rather
            // than the redirected one.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var runKey = baseKey.OpenSubKey(LiteralStrings.cG());
            // Only a prefix match is needed, so trailing arguments still count as enabled; a
            // missing key or non-string value yields false.
            return runKey?.GetValue(LiteralStrings.o()) is string value
                && value.StartsWith(LiteralStrings.cg() + Path.GetFullPath(exePath) + LiteralStrings.cg(), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Access or I/O failures are reported as disabled instead of thrown.
            return false;
        }
    }
    /// <summary>Checks the current user's Run entry.</summary>
    public static bool IsUserAutorunEnabled(string exePath)
    {
        // No catch here, so registry access errors reach the caller.
        using var runKey = Registry.CurrentUser.OpenSubKey(LiteralStrings.cG());
        return string.Equals(runKey?.GetValue(LiteralStrings.cH()) as string, BuildCommand(exePath), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>Adds or removes the current user's Run entry.</summary>
    public static void SetUserAutorun(string exePath, bool enabled)
    {
        // Built before the key is opened, so an invalid path throws without touching the registry.
        var command = BuildCommand(exePath);
        using var runKey = Registry.CurrentUser.CreateSubKey(LiteralStrings.cG(), true);
        // Disabling deletes the value only when it matches this executable's command, leaving any
        // other value in place.
        if (enabled) runKey.SetValue(LiteralStrings.cH(), command, RegistryValueKind.String);
        else if (string.Equals(runKey.GetValue(LiteralStrings.cH()) as string, command, StringComparison.OrdinalIgnoreCase)) runKey.DeleteValue(LiteralStrings.cH(), false);
    }
    private static string BuildCommand(string exePath)
    {
        var fullPath = Path.GetFullPath(exePath);
        // Rejects any file name other than LiteralStrings.ch() and any path containing a
        // double-quote character.
        if (!Path.GetFileName(fullPath).Equals(LiteralStrings.ch(), StringComparison.OrdinalIgnoreCase) || fullPath.Contains('"')) throw new InvalidDataException(LiteralStrings.cI());
        return LiteralStrings.cg() + fullPath + LiteralStrings.ci();
    }
}
