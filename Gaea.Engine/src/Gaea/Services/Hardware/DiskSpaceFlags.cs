/*
 * Disk space figures stored as ulong values 1, 2 and 3; since 3 is 1 | 2, the values are not
 * separate bits.
 */
namespace Gaea.Services.Hardware;

public enum DiskSpaceFlags : ulong
{
    FreeBytesAvailable = 1uL,
    TotalNumberOfBytes = 2uL,
    TotalNumberOfFreeBytes = 3uL
}
