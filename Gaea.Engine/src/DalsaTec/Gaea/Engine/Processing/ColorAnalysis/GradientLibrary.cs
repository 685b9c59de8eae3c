/*
 * Keeps an in-memory set of 512-stop RGB gradients keyed by Guid, merged from a required built-in
 * JSON file and an optional user JSON file, plus per-gradient user preferences that may also refer
 * to built-in entries. Load must run first to fill the dictionaries. After that, every edit goes
 * through GetWritable or GetUserData for its checks, refreshes the cached analysis through
 * Analyze, and rewrites the whole user file through Save. Built-in entries are read-only except
 * through RebuildBuiltInAnalysis, which rewrites the built-in file. Colors are stored packed, and
 * Analyze skips reanalysis while the SHA-256 hash of the bytes and the analyzer version still
 * match.
 */
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;
using System.Security.Cryptography;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed class GradientLibrary
{
    public const int StopCount = 512;

    /// <summary>
    /// 512 stops times three channel bytes gives 1536 bytes per packed gradient.
    /// </summary>
    public const int BytesPerGradient = StopCount * 3;

    private readonly GradientAnalyzerEngine _analyzerEngine;

    private readonly Dictionary<Guid, GradientEntry> _gradients;

    /// <summary>
    /// Preferences keyed by gradient id. Entries may exist for built-in gradients and are created
    /// lazily by GetUserData.
    /// </summary>
    private readonly Dictionary<Guid, GradientUserData> _userData;

    private string _builtinPath;

    private string _userPath;

    public GradientLibrary(string builtinPath, string userPath)
    {
        this._builtinPath = builtinPath;
        this._userPath = userPath;
        this._analyzerEngine = new GradientAnalyzerEngine();
        this._gradients = new Dictionary<Guid, GradientEntry>();
        this._userData = new Dictionary<Guid, GradientUserData>();
    }

    /// <summary>
    /// Live view over the dictionary values, so it reflects later adds and deletes.
    /// </summary>
    public IReadOnlyCollection<GradientEntry> Gradients => this._gradients.Values;

    public void Load()
    {
        // The built-in file must exist, while a missing user file yields an empty library file.
        // Any read or validation failure throws before the fields are touched, so the current
        // contents survive a failed reload.
        GradientLibraryFile builtin = Read(this._builtinPath, true);
        GradientLibraryFile user = Read(this._userPath, false);
        Dictionary<Guid, GradientEntry> merged = new();
        Dictionary<Guid, GradientUserData> prefs = user.Preferences ?? new Dictionary<Guid, GradientUserData>();
        // Both sources go into one dictionary, so an id appearing in both files, or twice in one,
        // throws InvalidDataException. IsBuiltIn is set from the source file, not taken from the
        // JSON.
        foreach (GradientEntry g in user.Gradients)
            this.Add(g, false, ref merged);
        foreach (GradientEntry g in builtin.Gradients)
            this.Add(g, true, ref merged);
        this._gradients.Clear();
        foreach (KeyValuePair<Guid, GradientEntry> k in merged)
            this._gradients.Add(k.Key, k.Value);
        this._userData.Clear();
        // Preferences are copied as loaded, without filtering against the merged gradient ids.
        foreach (KeyValuePair<Guid, GradientUserData> k in prefs)
            this._userData.Add(k.Key, k.Value);
        // Entries were already analyzed once in Add; this pass repeats the hash, version and
        // sample-count check for each.
        foreach (GradientEntry g in this._gradients.Values)
            this.Analyze(g);
    }

    /// <summary>
    /// Recomputes the analysis for every built-in entry unconditionally, bypassing the cache check
    /// in Analyze. It then rewrites the built-in file with only built-in gradients and no
    /// preferences.
    /// </summary>
    public void RebuildBuiltInAnalysis()
    {
        foreach (GradientEntry g in this._gradients.Values.Where(g => g.IsBuiltIn))
        {
            g.Analysis = this._analyzerEngine.Analyze(Unpack(g.Colors));
            g.ContentHash = Convert.ToHexString(SHA256.HashData(g.Colors));
            g.AnalyzerVersion = GradientAnalyzerEngine.Version;
        }

        GradientLibraryFile builtin = new()
        {
            Gradients = this._gradients.Values.Where(g => g.IsBuiltIn).ToList()
        };
        Write(this._builtinPath, builtin);
    }

    public GradientEntry? Get(Guid id)
    {
        return this._gradients.GetValueOrDefault(id);
    }

    public GradientEntry? GetRandom()
    {
        if (this.Gradients.Count == 0)
            return null;
        // ElementAt walks the value collection, so picking costs time proportional to the count.
        return this.Gradients.ElementAt(Random.Shared.Next(this.Gradients.Count));
    }

    public Byte3[]? GetColors(Guid id)
    {
        GradientEntry? g = this.Get(id);
        if (g != null)
            return Unpack(g.Colors);

        return null;
    }

    /// <summary>
    /// Pack throws on a wrong stop count before any state changes. The new entry is analyzed before
    /// it is stored, and the whole user file is rewritten before the new id is returned.
    /// </summary>
    public Guid Add(string name, Byte3[] colors)
    {
        byte[] rgb = Pack(colors);
        GradientEntry entry = new() { Id = Guid.NewGuid(), Name = name, Colors = rgb };
        this.Analyze(entry);
        this._gradients.Add(entry.Id, entry);
        this.Save();
        return entry.Id;
    }

    public void Update(Guid id, Byte3[] colors)
    {
        // Throws for an unknown id or a built-in entry. Pack runs before the assignment, so a bad
        // array leaves the old colors in place, and the changed hash makes Analyze recompute.
        GradientEntry entry = this.GetWritable(id);
        entry.Colors = Pack(colors);
        this.Analyze(entry);
        this.Save();
    }

    public void Delete(Guid id)
    {
        // Called only for its checks, so built-in gradients cannot be deleted; the user
        // preferences for the id are removed with it.
        this.GetWritable(id);
        this._gradients.Remove(id);
        this._userData.Remove(id);
        this.Save();
    }

    public void Rename(Guid id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        this.GetWritable(id).Name = name;
        this.Save();
    }

    public void SetFavorite(Guid id, bool value)
    {
        // Works for built-in gradients too, since GetUserData only requires the id to exist, which
        // also makes the indexer below safe.
        this.GetUserData(id).IsFavorite = value;
        // The colors are unchanged, so Analyze reruns only if the cached hash, version or sample
        // count no longer match.
        this.Analyze(this._gradients[id]);
        this.Save();
    }

    public void SetNickname(Guid id, string? nickname)
    {
        this.GetUserData(id).Nickname = nickname;
        this.Analyze(this._gradients[id]);
        this.Save();
    }

    public void SetMetadata(Guid id, string? nickname, string? notes, IEnumerable<string> tags, bool isFavorite, bool isHidden)
    {
        // Checked first, so a null tags argument fails before a preferences entry is created.
        ArgumentNullException.ThrowIfNull(tags);
        GradientUserData data = this.GetUserData(id);
        // Blank or whitespace-only text is stored as null; other text is trimmed.
        data.Nickname = string.IsNullOrWhiteSpace(nickname) ? null : nickname.Trim();
        data.Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        data.IsFavorite = isFavorite;
        data.IsHidden = isHidden;
        // Tags are trimmed, blanks and nulls dropped, and duplicates removed ignoring case with
        // the first spelling kept: [" Rock", "rock ", null, "Ice"] becomes ["Rock", "Ice"].
        data.Tags = tags.Select(t => t?.Trim()).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t!)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        this.Analyze(this._gradients[id]);
        this.Save();
    }

    public void AddTag(Guid id, string tag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);
        GradientUserData data = this.GetUserData(id);
        string clean = tag.Trim();
        // Case-insensitive check on the trimmed value: with "Rock" present, AddTag(id, " ROCK ")
        // adds nothing.
        if (!data.Tags.Contains(clean, StringComparer.OrdinalIgnoreCase))
            data.Tags.Add(clean);
        this.Analyze(this._gradients[id]);
        this.Save();
    }

    public void RemoveTag(Guid id, string tag)
    {
        GradientUserData data = this.GetUserData(id);
        // The tag is compared as given, without trimming, ignoring case, and every matching entry
        // is removed.
        data.Tags.RemoveAll(a => string.Equals(a, tag, StringComparison.OrdinalIgnoreCase));
        this.Analyze(this._gradients[id]);
        this.Save();
    }

    public void Save()
    {
        // Only user-created gradients are written, together with preferences for all ids,
        // including built-in ones; the preference dictionary is copied into the file object.
        GradientLibraryFile user = new()
        {
            Gradients = this._gradients.Values.Where(g => !g.IsBuiltIn).ToList(),
            Preferences = new Dictionary<Guid, GradientUserData>(this._userData),
        };
        Write(this._userPath, user);
    }

    /// <summary>
    /// A missing id raises KeyNotFoundException before the built-in check can raise
    /// InvalidOperationException.
    /// </summary>
    private GradientEntry GetWritable(Guid id)
    {
        GradientEntry? existing = this._gradients.GetValueOrDefault(id);
        if (existing == null)
            throw new KeyNotFoundException($"Gradient {id} was not found.");
        if (existing.IsBuiltIn)
            throw new InvalidOperationException("Built-in gradients are read-only.");
        return existing;
    }

    private GradientUserData GetUserData(Guid id)
    {
        if (!this._gradients.ContainsKey(id))
            throw new KeyNotFoundException($"Gradient {id} was not found.");
        // Creates and stores an empty preferences entry on first use, so later changes to the
        // returned object stay in the dictionary.
        if (!this._userData.TryGetValue(id, out GradientUserData data))
            this._userData.Add(id, data = new GradientUserData());
        return data;
    }

    private void Analyze(GradientEntry g)
    {
        string hash = Convert.ToHexString(SHA256.HashData(g.Colors));
        // The cached analysis is kept only if it exists, was computed over the same bytes, came
        // from the current analyzer version and has the expected sample count. The hash is
        // compared ignoring case because ToHexString gives uppercase while stored text may not. A
        // null Samples list compares as unequal and forces reanalysis.
        if (g.Analysis != null &&
            string.Equals(g.ContentHash, hash, StringComparison.OrdinalIgnoreCase) &&
            g.AnalyzerVersion == GradientAnalyzerEngine.Version &&
            g.Analysis.Samples?.Count == GradientFeatureExtractor.SimilaritySampleCount)
            return;
        g.Analysis = this._analyzerEngine.Analyze(Unpack(g.Colors));
        g.ContentHash = hash;
        g.AnalyzerVersion = GradientAnalyzerEngine.Version;
    }

    private static void Validate(GradientEntry g)
    {
        // Only the id and the packed byte length are checked; a 1535-byte array is rejected here
        // before it can reach Unpack.
        if (g.Id == Guid.Empty || g.Colors == null || g.Colors.Length != BytesPerGradient)
            throw new InvalidDataException($"Gradient '{g.Name}' in {g.Id} is invalid; expected {BytesPerGradient} bytes.");
    }

    public static byte[] Pack(Byte3[] colors)
    {
        ArgumentNullException.ThrowIfNull(colors);
        if (colors.Length != StopCount)
            throw new ArgumentException($"Colors must contain exactly {StopCount} entries.", nameof(colors));
        byte[] rgb = new byte[BytesPerGradient];
        // Channels are interleaved: stop i occupies bytes 3i, 3i+1 and 3i+2, so stop 2 is written
        // to bytes 6, 7 and 8 as R, G, B.
        for (int i = 0, o = 0; i < colors.Length; i++)
        {
            rgb[o++] = colors[i].R;
            rgb[o++] = colors[i].G;
            rgb[o++] = colors[i].B;
        }
        return rgb;
    }

    public static Byte3[] Unpack(byte[] rgb)
    {
        ArgumentNullException.ThrowIfNull(rgb);
        if (rgb.Length != BytesPerGradient)
            throw new ArgumentException($"RGB data must contain exactly {BytesPerGradient} bytes.", nameof(rgb));
        Byte3[] colors = new Byte3[StopCount];
        for (int i = 0, o = 0; i < colors.Length; i++)
            colors[i] = new Byte3(rgb[o++], rgb[o++], rgb[o++]);
        return colors;
    }

    private static GradientLibraryFile Read(string path, bool required)
    {
        if (!File.Exists(path))
            return required
                ? throw new FileNotFoundException("Built-in gradient library was not found.", path)
                : new GradientLibraryFile();
        GradientLibraryFile file = JsonConvert.DeserializeObject<GradientLibraryFile>(File.ReadAllText(path)) ??
                                   throw new InvalidDataException("Gradient library is empty: " + path);
        // Only format version 1 with a non-null gradient list is accepted.
        return file.Version != 1 || file.Gradients == null
            ? throw new InvalidDataException("Invalid gradient library: " + path)
            : file;
    }

    private static void Write(string path, GradientLibraryFile file)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(directory);
        // The temp file sits in the target directory with a unique dot-prefixed name per call, so
        // the final move is a rename on the same volume.
        string temp = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            string json = JsonConvert.SerializeObject(file, Formatting.None);
            // CreateNew fails rather than overwrite an existing file. Flush(true) pushes the data
            // to disk before the move, so the target is replaced only by complete content.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new(stream))
            {
                writer.Write(json);
                writer.Flush();
                stream.Flush(true);
            }

            // Replaces the target with the fully written temp file, so a failure while writing
            // leaves the old file intact.
            File.Move(temp, path, true);
        }
        finally
        {
            // After a successful move the temp file no longer exists, so this only cleans up when
            // serializing, writing or moving failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private void Add(GradientEntry g, bool builtIn, ref Dictionary<Guid, GradientEntry> gradients)
    {
        // Validate runs before the duplicate check, so a malformed entry fails with its own
        // message. Entries land in the caller's dictionary, so nothing reaches the library until
        // every entry passes.
        Validate(g);
        if (gradients.ContainsKey(g.Id))
            throw new InvalidDataException($"Duplicate gradient ID {g.Id}.");
        g.IsBuiltIn = builtIn;
        this.Analyze(g);
        gradients.Add(g.Id, g);
    }
}
