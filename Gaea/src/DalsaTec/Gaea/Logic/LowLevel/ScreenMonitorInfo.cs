/*
 * Pairs each screen reported by Windows Forms with descriptive monitor data from WMI records. It
 * produces one ScreenMonitorInfo per screen, in the order Screen.AllScreens returns them. GetAll
 * strips the device-name prefix and picks the first record whose InstanceName contains the rest,
 * ignoring case. Screens with no matching record keep an empty name and manufacturer.
 * DecodeWmiString turns a WMI array of UTF-16 code units into a trimmed string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalsaTec.Gaea.Logic.LowLevel;

public partial class ScreenMonitorInfo
{
    private System.Windows.Forms.Screen hmw;
    public System.Windows.Forms.Screen Screen
    {
        get
        {
            return this.hmw;
        }
        set
        {
            this.hmw = value;
        }
    }

    public string DeviceName
    {
        get
        {
            // Reads through Screen, so Screen must be set before this or ToString is used.
            return this.Screen.DeviceName;
        }
    }

    private string hmx = "";
    public string MonitorName
    {
        get
        {
            return this.hmx;
        }
        set
        {
            this.hmx = value;
        }
    }

    private string hmy = "";
    public string Manufacturer
    {
        get
        {
            return this.hmy;
        }
        set
        {
            this.hmy = value;
        }
    }

    public override string ToString()
    {
        return $"{this.DeviceName}: {this.Manufacturer} {this.MonitorName}";
    }

    private class WmiMonitor
    {
        public string InstanceName;
        public string ManufacturerName;
        public string UserFriendlyName;
    }

    public static List<ScreenMonitorInfo> GetAll()
    {
        var wmis = GetWmiMonitors();
        var results = new List<ScreenMonitorInfo>();
        var standardScreens = System.Windows.Forms.Screen.AllScreens;
        for (var i = 0; i < standardScreens.Length; i++)
        {
            var screen = standardScreens[i];
            // For example "\\.\DISPLAY1" becomes "DISPLAY1", which is then searched for inside
            // each InstanceName.
            var shortName = screen.DeviceName.Replace(@"\\.\", "");
            var wmi = wmis.FirstOrDefault(m =>
            {
                var instanceName = m.InstanceName;
                // Records without an instance name can never match a screen.
                if (instanceName == null)
                {
                    return false;
                }

                return instanceName.Contains(shortName, StringComparison.InvariantCultureIgnoreCase);
            });

            // When no record matched, wmi is null and both text properties fall back to empty
            // strings.
            var metadata = new ScreenMonitorInfo
            {
                Screen = screen,
                MonitorName = wmi?.UserFriendlyName ?? "",
                Manufacturer = wmi?.ManufacturerName ?? ""
            };
            results.Add(metadata);
        }
        return results;
    }

    private static string DecodeWmiString(object? value)
    {
        if (value is ushort[] bytes)
        {
            // Zero entries, such as padding after the name, are dropped before each code unit is
            // cast to a char, and surrounding whitespace is then trimmed.
            return new string(bytes
                .Where(c => c > 0)
                .Select(c => (char)c)
                .ToArray()).Trim();
        }

        // Any value that is not a ushort array, including null, yields this placeholder.
        return "(unknown)";
    }
}
