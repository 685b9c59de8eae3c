/*
 * Declares an internal static class named Features that has no members.
 */
using BitMiracle.LibTiff.Classic;
using Microsoft.Win32;
using DalsaTec.Gaea.Engine;
using Serilog;

namespace DalsaTec.Gaea.Engine;

internal static class Features
{
}
