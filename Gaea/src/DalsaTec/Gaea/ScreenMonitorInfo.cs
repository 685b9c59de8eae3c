/*
 * Pairs each Windows Forms screen with monitor names read from WMI. GetAll runs the WMI query once
 * through GetWmiMonitors, then matches each screen to a WMI entry by device-name prefix. Fields
 * with no match keep the "Unknown" fallback. DecodeWmiString turns the WMI ushort arrays into
 * trimmed strings.
 */
namespace DalsaTec.Gaea;
using System;
using System.Collections.Generic;
using System.Linq;
using Screen = System.Windows.Forms.Screen;
using ManagementClass = System.Management.ManagementClass;
using ManagementObjectSearcher = System.Management.ManagementObjectSearcher;
public partial class ScreenMonitorInfo
{
    public Screen Screen { get; set; }
    /// <summary>
    /// Reads through Screen, so it and ToString throw if Screen was never set.
    /// </summary>
    public string DeviceName => Screen.DeviceName;

    public string MonitorName { get; set; } = "Unknown";
    public string Manufacturer { get; set; } = "Unknown";

    public override string ToString() => $"{DeviceName}: {Manufacturer} {MonitorName}";


    public static List<ScreenMonitorInfo> GetAll()
    {
        // The WMI query runs once up front, so each screen is matched in memory rather than
        // re-queried.
        var wmiData = GetWmiMonitors();
        var results = new List<ScreenMonitorInfo>();

        foreach (var screen in Screen.AllScreens)
        {
            // Clean the name first, then match against the clean name
            var shortName = screen.DeviceName.Replace(@"\\.\", "");
            // The first entry whose InstanceName begins with the short name wins, and later
            // entries with the same prefix are ignored. A null InstanceName counts as no match.
            var wmiMonitor = wmiData.FirstOrDefault(m =>
                m.InstanceName?.StartsWith(shortName, StringComparison.OrdinalIgnoreCase) ?? false);

            results.Add(new ScreenMonitorInfo
            {
                Screen = screen,
                MonitorName = wmiMonitor?.UserFriendlyName ?? "Unknown",
                Manufacturer = wmiMonitor?.ManufacturerName ?? "Unknown"
            });
        }
        return results;
    }
    // WmiMonitorID lists each connected monitor with its EDID names as ushort arrays.
    private static List<WmiMonitor> GetWmiMonitors()
    {
        var list = new List<WmiMonitor>();
        // Only the three columns read below are requested, and the using declaration disposes the
        // searcher when the method returns.
        using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT InstanceName, ManufacturerName, UserFriendlyName FROM WmiMonitorID");
        foreach (var monitor in searcher.Get())
        {
            list.Add(new WmiMonitor
            {
                InstanceName = monitor["InstanceName"] as string,
                ManufacturerName = DecodeWmiString(monitor["ManufacturerName"]),
                UserFriendlyName = DecodeWmiString(monitor["UserFriendlyName"])
            });
        }
        return list;
    }

    private static string DecodeWmiString(object value)
    {
        // Anything other than a ushort array gives "Unknown" instead of throwing.
        if (value is not ushort[] rawEDID) return "Unknown";

        // Zero entries are padding and are dropped before the code units are turned into chars.
        var chars = rawEDID.Where(c => c > 0).Select(c => (char)c).ToArray();
        // For example, [65, 66, 32, 0] drops the 0, gives "AB " and trims it to "AB".
        return new string(chars).Trim();
    }

    /// <summary>
    /// InstanceName stays null when the WMI value is not a string.
    /// </summary>
    private class WmiMonitor {
        public string InstanceName;
        public string ManufacturerName;
        public string UserFriendlyName;
    }
}
