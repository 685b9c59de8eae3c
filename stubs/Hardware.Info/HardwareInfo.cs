// Stand-in for the Hardware.Info package: the members the tree calls, read on Linux from /proc, /sys and the .NET runtime.
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;

namespace Hardware.Info;

/// <summary>Each component prints its public properties as "Name: value" lines.</summary>
public abstract class Component
{
    public override string ToString()
    {
        var text = new StringBuilder();
        foreach (var property in GetType().GetProperties())
            if (property.PropertyType != typeof(List<CpuCore>))
                text.AppendLine($"{property.Name}: {property.GetValue(this)}");
        return text.ToString();
    }
}

public class OS : Component
{
    public string Name { get; set; } = "";
    public string VersionString { get; set; } = "";
    public Version Version { get; set; } = Environment.OSVersion.Version;
}

public class MemoryStatus : Component
{
    public ulong TotalPhysical { get; set; }
    public ulong AvailablePhysical { get; set; }
    public ulong TotalPageFile { get; set; }
    public ulong AvailablePageFile { get; set; }
}

public class CpuCore : Component
{
    public string Name { get; set; } = "";
    public ulong PercentProcessorTime { get; set; }
}

public class CPU : Component
{
    public string Name { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public uint CurrentClockSpeed { get; set; }
    public uint NumberOfCores { get; set; }
    public uint NumberOfLogicalProcessors { get; set; }
    public ulong PercentProcessorTime { get; set; }
    public List<CpuCore> CpuCoreList { get; set; } = new();
}

public class Motherboard : Component
{
    public string Manufacturer { get; set; } = "";
    public string Product { get; set; } = "";
    public string SerialNumber { get; set; } = "";
}

public class BIOS : Component
{
    public string Manufacturer { get; set; } = "";
    public string Version { get; set; } = "";
    public string ReleaseDate { get; set; } = "";
}

public class Drive : Component
{
    public string Name { get; set; } = "";
    public string Model { get; set; } = "";
    public ulong Size { get; set; }
}

public class Memory : Component
{
    public ulong Capacity { get; set; }
}

public class Monitor : Component
{
    public string Name { get; set; } = "";
}

public class Mouse : Component
{
    public string Name { get; set; } = "";
}

public class NetworkAdapter : Component
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string MACAddress { get; set; } = "";
    public ulong Speed { get; set; }
    public ulong BytesSentPersec { get; set; }
    public ulong BytesReceivedPersec { get; set; }
    public string IPAddressList { get; set; } = "";
}

public class VideoController : Component
{
    public string Name { get; set; } = "";
    public string DriverVersion { get; set; } = "";
}

public class HardwareInfo
{
    public OS OperatingSystem { get; private set; } = new();
    public MemoryStatus MemoryStatus { get; private set; } = new();
    public List<CPU> CpuList { get; private set; } = new();
    public List<Motherboard> MotherboardList { get; private set; } = new();
    public List<BIOS> BiosList { get; private set; } = new();
    public List<Drive> DriveList { get; private set; } = new();
    public List<Memory> MemoryList { get; private set; } = new();
    public List<Monitor> MonitorList { get; private set; } = new();
    public List<Mouse> MouseList { get; private set; } = new();
    public List<NetworkAdapter> NetworkAdapterList { get; private set; } = new();
    public List<VideoController> VideoControllerList { get; private set; } = new();

    static string Read(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : "";

    /// <summary>Values of "key: value" lines such as /proc/meminfo; a missing key gives "".</summary>
    static string Field(IEnumerable<string> lines, string key) =>
        lines.Where(l => l.Split(':')[0].Trim() == key).Select(l => l[(l.IndexOf(':') + 1)..].Trim()).FirstOrDefault() ?? "";

    static ulong KiB(string[] meminfo, string key) =>
        ulong.TryParse(Field(meminfo, key).Split(' ')[0], out var kib) ? kib * 1024 : 0;

    public void RefreshOperatingSystem()
    {
        var release = File.Exists("/etc/os-release") ? File.ReadAllLines("/etc/os-release").Select(l => l.Replace('=', ':')) : [];
        OperatingSystem = new OS
        {
            Name = Field(release, "PRETTY_NAME").Trim('"') is { Length: > 0 } name ? name : RuntimeInformation.OSDescription,
            VersionString = RuntimeInformation.OSDescription,
        };
    }

    public void RefreshMemoryStatus()
    {
        var meminfo = File.ReadAllLines("/proc/meminfo");
        MemoryStatus = new MemoryStatus
        {
            TotalPhysical = KiB(meminfo, "MemTotal"),
            AvailablePhysical = KiB(meminfo, "MemAvailable"),
            TotalPageFile = KiB(meminfo, "SwapTotal"),
            AvailablePageFile = KiB(meminfo, "SwapFree"),
        };
    }

    /// <summary>Busy and total jiffies per line of /proc/stat ("cpu" is the sum, "cpuN" one core).</summary>
    static Dictionary<string, (ulong busy, ulong total)> CpuTimes() =>
        File.ReadAllLines("/proc/stat").Where(l => l.StartsWith("cpu")).Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToDictionary(p => p[0], p =>
            {
                var v = p.Skip(1).Select(ulong.Parse).ToArray();
                var total = v.Aggregate(0UL, (a, b) => a + b);
                return (total - v[3] - (v.Length > 4 ? v[4] : 0), total);
            });

    public void RefreshCPUList(bool includePercentProcessorTime = true, int millisecondsDelayBetweenTwoMeasurements = 500, bool includeCoreList = true)
    {
        Dictionary<string, ulong> percent = new();
        if (includePercentProcessorTime)
        {
            var before = CpuTimes();
            Thread.Sleep(millisecondsDelayBetweenTwoMeasurements);
            foreach (var (name, after) in CpuTimes())
                if (before.TryGetValue(name, out var b) && after.total > b.total)
                    percent[name] = 100 * (after.busy - b.busy) / (after.total - b.total);
        }

        // /proc/cpuinfo has one block per logical processor; blocks with the same "physical id" are one package.
        var blocks = File.ReadAllText("/proc/cpuinfo").Split("\n\n", StringSplitOptions.RemoveEmptyEntries).Select(b => b.Split('\n')).ToList();
        CpuList = blocks.GroupBy(b => Field(b, "physical id")).Select(package =>
        {
            var first = package.First();
            return new CPU
            {
                Name = Field(first, "model name"),
                Manufacturer = Field(first, "vendor_id"),
                CurrentClockSpeed = (uint)(double.TryParse(Field(first, "cpu MHz"), System.Globalization.CultureInfo.InvariantCulture, out var mhz) ? mhz : 0),
                NumberOfCores = uint.TryParse(Field(first, "cpu cores"), out var cores) ? cores : (uint)package.Count(),
                NumberOfLogicalProcessors = (uint)package.Count(),
                PercentProcessorTime = percent.GetValueOrDefault("cpu"),
                CpuCoreList = includeCoreList
                    ? package.Select(b => "cpu" + Field(b, "processor")).Select(n => new CpuCore { Name = n, PercentProcessorTime = percent.GetValueOrDefault(n) }).ToList()
                    : new(),
            };
        }).ToList();
    }

    public void RefreshMotherboardList() => MotherboardList = Directory.Exists("/sys/class/dmi/id")
        ? [new Motherboard { Manufacturer = Read("/sys/class/dmi/id/board_vendor"), Product = Read("/sys/class/dmi/id/board_name"), SerialNumber = Read("/sys/class/dmi/id/board_serial") }]
        : new();

    public void RefreshBIOSList() => BiosList = Directory.Exists("/sys/class/dmi/id")
        ? [new BIOS { Manufacturer = Read("/sys/class/dmi/id/bios_vendor"), Version = Read("/sys/class/dmi/id/bios_version"), ReleaseDate = Read("/sys/class/dmi/id/bios_date") }]
        : new();

    /// <summary>Whole disks from /sys/block; loop and RAM devices are left out. Sizes there count 512-byte sectors.</summary>
    public void RefreshDriveList() => DriveList = (Directory.Exists("/sys/block") ? Directory.GetDirectories("/sys/block") : [])
        .Where(d => !Path.GetFileName(d).StartsWith("loop") && !Path.GetFileName(d).StartsWith("ram"))
        .Select(d => new Drive { Name = Path.GetFileName(d), Model = Read(d + "/device/model"), Size = ulong.TryParse(Read(d + "/size"), out var s) ? s * 512 : 0 })
        .ToList();

    /// <summary>Memory modules are readable only by root (DMI tables), so the installed memory is reported as one entry of the total the kernel sees.</summary>
    public void RefreshMemoryList() => MemoryList = [new Memory { Capacity = KiB(File.ReadAllLines("/proc/meminfo"), "MemTotal") }];

    /// <summary>Connected display outputs of /sys/class/drm.</summary>
    public void RefreshMonitorList() => MonitorList = (Directory.Exists("/sys/class/drm") ? Directory.GetDirectories("/sys/class/drm") : [])
        .Where(d => Read(d + "/status") == "connected").Select(d => new Monitor { Name = Path.GetFileName(d) }).ToList();

    /// <summary>Input devices of /proc/bus/input/devices that have a mouse handler.</summary>
    public void RefreshMouseList() => MouseList = (File.Exists("/proc/bus/input/devices") ? File.ReadAllText("/proc/bus/input/devices").Split("\n\n") : [])
        .Select(b => b.Split('\n')).Where(b => b.Any(l => l.StartsWith("H:") && l.Contains("mouse")))
        .Select(b => new Mouse { Name = b.First(l => l.StartsWith("N:"))[3..].Replace("Name=", "").Trim('"') }).ToList();

    public void RefreshNetworkAdapterList(bool includeBytesPersec = true, bool includeNetworkAdapterConfiguration = true, int millisecondsDelayBetweenTwoMeasurements = 1000)
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces();
        var before = adapters.Select(a => a.GetIPStatistics()).ToArray();
        if (includeBytesPersec) Thread.Sleep(millisecondsDelayBetweenTwoMeasurements);
        var seconds = Math.Max(millisecondsDelayBetweenTwoMeasurements, 1) / 1000.0;
        NetworkAdapterList = adapters.Select((a, i) =>
        {
            var after = a.GetIPStatistics();
            return new NetworkAdapter
            {
                Name = a.Name,
                Description = a.Description,
                MACAddress = a.GetPhysicalAddress().ToString(),
                Speed = a.Speed > 0 ? (ulong)a.Speed : 0,
                BytesSentPersec = includeBytesPersec ? (ulong)((after.BytesSent - before[i].BytesSent) / seconds) : 0,
                BytesReceivedPersec = includeBytesPersec ? (ulong)((after.BytesReceived - before[i].BytesReceived) / seconds) : 0,
                IPAddressList = includeNetworkAdapterConfiguration ? string.Join(", ", a.GetIPProperties().UnicastAddresses.Select(u => u.Address)) : "",
            };
        }).ToList();
    }

    /// <summary>Graphics cards of /sys/class/drm with their kernel driver.</summary>
    public void RefreshVideoControllerList(bool includeDriverVersion = true) => VideoControllerList = (Directory.Exists("/sys/class/drm") ? Directory.GetDirectories("/sys/class/drm") : [])
        .Where(d => System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(d), @"^card\d+$"))
        .Select(d => new VideoController
        {
            Name = $"{Read(d + "/device/vendor")}:{Read(d + "/device/device")}",
            DriverVersion = includeDriverVersion && Directory.Exists(d + "/device/driver") ? Path.GetFileName(Path.GetFullPath(new DirectoryInfo(d + "/device/driver").ResolveLinkTarget(true)?.FullName ?? "")) : "",
        }).ToList();
}
