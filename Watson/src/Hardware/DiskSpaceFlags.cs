/*
 * Names three disk-space quantities as ulong values numbered one through three.
 */
namespace Watson.Hardware {
	public enum DiskSpaceFlags : ulong {
		/// <summary>
		/// Starting at 1 leaves zero unnamed; later members follow as 2 and 3.
		/// </summary>
		FreeBytesAvailable = 1,
		TotalNumberOfBytes,
		TotalNumberOfFreeBytes
	}
}
