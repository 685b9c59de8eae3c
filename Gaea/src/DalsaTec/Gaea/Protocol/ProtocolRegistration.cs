/*
 * Registers the gaea URI scheme for the current user under Software\Classes, opening URIs with
 * Gaea.Protocol.exe beside the running app and taking the icon from Gaea.exe. Register writes
 * nothing when the open command and URL Protocol value already match; IsRegistered compares only
 * the command, and Unregister removes the key only when that command points at this installation.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace DalsaTec.Gaea.Protocol;

internal static class ProtocolRegistration
{
    private const string ProtocolName = "gaea";
    private const string RegistryPath = @"Software\Classes\gaea";

    public static bool Register()
    {
        try
        {
            string exePath = Path.Combine(AppContext.BaseDirectory, "Gaea.Protocol.exe");
            string appPath = Path.Combine(AppContext.BaseDirectory, "Gaea.exe");

            // Without the helper executable nothing is written and false is returned.
            if (!File.Exists(exePath))
                return false;

            // %1 receives the invoked URI; both parts are quoted so paths with spaces stay single
            // arguments.
            string command = $"\"{exePath}\" \"%1\"";
            string icon = $"\"{appPath}\",0";

            // Check if already registered correctly
            using (var existing = Registry.CurrentUser.OpenSubKey(RegistryPath, false))
            {
                using (var existingCmd = existing?.OpenSubKey(@"shell\open\command"))
                {
                    // The command match ignores case; the DefaultIcon value is not compared.
                    if (string.Equals(existingCmd?.GetValue(null) as string, command,
                                      StringComparison.OrdinalIgnoreCase) &&
                        existing?.GetValue("URL Protocol") is string)
                    {
                        return true;
                    }
                }
            }

            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
            if (key == null) return false;

            key.SetValue(null,            "URL:Gaea Protocol");
            key.SetValue("URL Protocol",  "");
            using (var defIcon = key.CreateSubKey("DefaultIcon"))
                defIcon?.SetValue(null, icon);
            using (var cmd = key.CreateSubKey(@"shell\open\command"))
                cmd?.SetValue(null, command);

            return true;
        }
        catch (Exception)
        {
            // Registry or access failures report false rather than throwing.
            return false;
        }
    }

    public static bool IsRegistered()
    {
        string exePath = Path.Combine(AppContext.BaseDirectory, "Gaea.Protocol.exe");
        string command = $"\"{exePath}\" \"%1\"";

        using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProtocolName}\shell\open\command");
        return string.Equals(key?.GetValue(null) as string, command, StringComparison.OrdinalIgnoreCase);
    }

    public static void Unregister()
    {
        // A gaea key whose command points elsewhere is left in place; a missing key does not
        // throw.
        if (IsRegistered())
            Registry.CurrentUser.DeleteSubKeyTree(RegistryPath, false);
    }
}
