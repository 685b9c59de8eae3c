/*
 * LicenseEntry is an immutable record pairing a Babel.Licensing ILicense with its LicenseKind and
 * a free-text note.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;

using Babel.Licensing;

using MessagePack;

using Newtonsoft.Json;

using DalsaTec.Gaea.Engine;
using DalsaTec.Gaea.Engine.Fx;
using DalsaTec.Gaea.Engine.Processing;
using DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

using Serilog;


/// <summary>
/// As a positional record, two entries are equal when the kind, the note and the license, by its
/// own Equals, all match.
/// </summary>
internal sealed record LicenseEntry(LicenseKind Kind, ILicense License, string Note);
