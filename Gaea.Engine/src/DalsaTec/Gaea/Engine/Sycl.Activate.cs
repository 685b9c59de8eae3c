namespace DalsaTec.Gaea.Engine;

public static partial class Sycl
{
    public partial class Device
    {
        /// <summary>
        /// Activates the device with this composite id (the library key is its first part, as
        /// GetAvailableDevices builds it) through TryRegister. False when the library key is unknown
        /// or the library cannot open the device.
        /// </summary>
        public static bool TryActivate(string deviceId)
        {
            var libraryId = deviceId.Split(StringTable.Lookup(30463))[0];
            if (!_libraries.TryGetValue(libraryId, out var libraryPath)) return false;
            var key = new DeviceKey { Id2 = deviceId };
            return TryRegister(libraryId, libraryPath, deviceId, ref key);
        }
    }
}
