// Describes this machine for Tasker's log export and benchmark report, read through the Hardware.Info package.
using System.IO;
using System.Text;

namespace Watson.Hardware;

internal static class HardwareInfo
{
    /// <summary>
    /// The operating system, memory, processors and graphics; full adds the board, BIOS, drives
    /// (with their free space), memory modules, monitors and network adapters.
    /// </summary>
    internal static string GatherDeviceInfo(bool full)
    {
        var info = new global::Hardware.Info.HardwareInfo();
        var text = new StringBuilder();
        info.RefreshOperatingSystem();
        info.RefreshMemoryStatus();
        info.RefreshCPUList(false, 0, false);
        info.RefreshVideoControllerList(true);
        Section(text, "Operating system", [info.OperatingSystem]);
        Section(text, "Memory", [info.MemoryStatus]);
        Section(text, "Processors", info.CpuList);
        Section(text, "Video controllers", info.VideoControllerList);
        if (!full) return text.ToString();

        info.RefreshMotherboardList();
        info.RefreshBIOSList();
        info.RefreshDriveList();
        info.RefreshMemoryList();
        info.RefreshMonitorList();
        info.RefreshNetworkAdapterList(false, true, 0);
        Section(text, "Motherboard", info.MotherboardList);
        Section(text, "BIOS", info.BiosList);
        Section(text, "Drives", info.DriveList);
        text.AppendLine("== Volumes ==");
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            text.AppendLine($"{drive.Name} {drive.DriveFormat}: {drive.AvailableFreeSpace:#,##0} of {drive.TotalSize:#,##0} bytes free");
        text.AppendLine();
        Section(text, "Memory modules", info.MemoryList);
        Section(text, "Monitors", info.MonitorList);
        Section(text, "Network adapters", info.NetworkAdapterList);
        return text.ToString();
    }

    private static void Section(StringBuilder text, string title, IEnumerable<object> items)
    {
        text.AppendLine($"== {title} ==");
        foreach (var item in items) text.AppendLine(item.ToString());
    }
}
