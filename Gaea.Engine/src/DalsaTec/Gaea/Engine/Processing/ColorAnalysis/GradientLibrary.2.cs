/*
 * Keeps an in-memory library of gradients merged from a required built-in file and an optional
 * user file, together with per-gradient user preferences. Load reads both JSON files, checks each
 * entry, refreshes stale analyses, and only then replaces the live dictionaries, so a failed load
 * leaves the previous state intact. User gradients can be added, changed, renamed and deleted;
 * preference calls accept built-in gradients too. Each mutating call ends with Save, which writes
 * user gradients and all preferences to the user path through a temporary file that is then moved
 * into place. Colors are stored packed as 512 RGB stops, 1536 bytes per gradient.
 */
using System.Security.Cryptography;
using Newtonsoft.Json;
using DalsaTec.Gaea.Engine.Fx;

namespace DalsaTec.Gaea.Engine.Processing.ColorAnalysis;

public sealed partial class GradientLibrary
{
    private readonly string m_pathBuiltIn;
    private readonly string m_pathUser;

    private readonly GradientAnalyzerEngine m_analyzer;
    /// <summary>
    /// Holds built-in and user entries together, keyed by Id; IsBuiltIn tells them apart, and only
    /// user entries pass GetUser.
    /// </summary>
    private readonly Dictionary<Guid, GradientEntry> m_gradients;
    /// <summary>
    /// May hold entries for built-in gradients; GetPrefs adds entries lazily.
    /// </summary>
    private readonly Dictionary<Guid, GradientUserData> m_preferences;

    public GradientLibrary(string builtinPath, string userPath)
    {
        m_pathBuiltIn = builtinPath;
        m_pathUser = userPath;

        m_analyzer = new GradientAnalyzerEngine();
        m_gradients = [];
        m_preferences = [];
    }

    public IReadOnlyCollection<GradientEntry> Gradients => m_gradients.Values;

    /// <summary>
    /// User entries are added before built-in ones, so a built-in gradient whose Id matches a user
    /// gradient makes the load throw a duplicate-ID error.
    /// </summary>
    public void Load()
    {
        GradientLibraryFile file1 = LoadGradientFile(m_pathBuiltIn, true);
        GradientLibraryFile file2 = LoadGradientFile(m_pathUser, false);

        Dictionary<Guid, GradientEntry> newGradients = [];
        // A user file without preferences yields an empty dictionary instead of null.
        Dictionary<Guid, GradientUserData> newPreferences =
            file2.Preferences ?? [];

        foreach (GradientEntry gradient in file2.Gradients)
        {
            AddGradientToDictionary(gradient, false, ref newGradients);
        }

        foreach (GradientEntry gradient in file1.Gradients)
        {
            AddGradientToDictionary(gradient, true, ref newGradients);
        }

        m_gradients.Clear();

        foreach (var (id, gradient) in newGradients)
        {
            m_gradients.Add(id, gradient);
        }

        m_preferences.Clear();

        foreach (var (id, preferences) in newPreferences)
        {
            m_preferences.Add(id, preferences);
        }

        // Runs after the preferences dictionary is filled, so each gradient is applied together
        // with its stored preferences.
        foreach (GradientEntry gradient in m_gradients.Values)
        {
            ApplyUserData(gradient);
        }
    }

    /// <summary>
    /// Unlike RefreshBuiltInAnalysis, this reanalyzes every built-in gradient regardless of hash or
    /// version, then writes them to the built-in path rather than the user path.
    /// </summary>
    public void RebuildBuiltInAnalysis()
    {
        foreach (GradientEntry gradient in m_gradients.Values
            .Where(g => g.IsBuiltIn))
        {
            gradient.Analysis = m_analyzer.Analyze(Unpack(gradient.Colors));
            gradient.ContentHash = Convert.ToHexString(
                SHA256.HashData(gradient.Colors));
            // Must equal the version string checked in RefreshBuiltInAnalysis; if they differ,
            // every later Load reanalyzes these entries.
            gradient.AnalyzerVersion = "2026-05-25-v1";
        }

        GradientLibraryFile file = new GradientLibraryFile
        {
            Gradients = m_gradients.Values
                .Where(g => g.IsBuiltIn)
                .ToList()
        };

        SaveGradientFile(m_pathBuiltIn, file);
    }

    public GradientEntry? Get(Guid id)
    {
        return m_gradients.GetValueOrDefault(id);
    }

    public GradientEntry? GetRandom()
    {
        if (Gradients.Count == 0)
        {
            return null;
        }

        // Next(Count) returns an index from 0 to Count - 1; ElementAt walks the value collection
        // up to that index.
        return Gradients.ElementAt(Random.Shared.Next(Gradients.Count));
    }

    public Byte3[]? GetColors(Guid id)
    {
        var gradient = Get(id);
        // Returns null for an unknown Id; Unpack throws if the stored bytes are not 1536 long.
        return gradient is not null ? Unpack(gradient.Colors) : null;
    }

    public Guid Add(string name, Byte3[] colors)
    {
        // Pack throws when colors does not hold exactly 512 stops, before any entry is created or
        // saved.
        byte[] packed = Pack(colors);

        GradientEntry gradient = new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            Colors = packed
        };

        // The new entry has no analysis yet, so the refresh always runs the analyzer here.
        RefreshBuiltInAnalysis(gradient);
        m_gradients.Add(gradient.Id, gradient);

        Save();
        return gradient.Id;
    }

    public void Update(Guid id, Byte3[] colors)
    {
        // Throws for an unknown Id or a built-in gradient, so built-in colors cannot change
        // through this call.
        GradientEntry gradient = GetUser(id);

        gradient.Colors = Pack(colors);
        RefreshBuiltInAnalysis(gradient);
        Save();
    }

    public void Delete(Guid id)
    {
        _ = GetUser(id);

        m_gradients.Remove(id);
        // Removing the preferences too keeps Save from writing an entry for a gradient that is
        // gone.
        m_preferences.Remove(id);

        Save();
    }

    public void Rename(Guid id, string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        GetUser(id).Name = name;
        Save();
    }

    public void SetFavorite(Guid id, bool value)
    {
        // GetPrefs throws for an unknown Id first, so the indexer lookup below cannot fail.
        GetPrefs(id).IsFavorite = value;

        ApplyUserData(m_gradients[id]);
        Save();
    }

    public void SetNickname(Guid id, string nickname)
    {
        // Stores the nickname as given, without the trimming or blank-to-null step SetMetadata
        // applies.
        GetPrefs(id).Nickname = nickname;

        ApplyUserData(m_gradients[id]);
        Save();
    }

    public void SetMetadata(
        Guid id,
        string? nickname,
        string? notes,
        IEnumerable<string> tags,
        bool isFavorite,
        bool isHidden)
    {
        ArgumentNullException.ThrowIfNull(tags);

        GradientUserData prefs = GetPrefs(id);

        prefs.Nickname = string.IsNullOrWhiteSpace(nickname)
            ? null
            : nickname.Trim();

        prefs.Notes = string.IsNullOrWhiteSpace(notes)
            ? null
            : notes.Trim();

        prefs.IsFavorite = isFavorite;
        prefs.IsHidden = isHidden;

        // Trims, drops blank or null tags, and removes duplicates ignoring case, keeping the first
        // spelling: [" Sea", "sea", " "] becomes ["Sea"].
        prefs.Tags = tags
            .Select(tag => tag?.Trim())
            .Where(tag => string.IsNullOrWhiteSpace(tag) == false)
            .Select(tag => tag!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        ApplyUserData(m_gradients[id]);
        Save();
    }

    public void AddTag(Guid id, string tag)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tag);

        GradientUserData prefs = GetPrefs(id);
        string clean = tag.Trim();

        // An existing "sea" blocks adding "Sea", so tag spelling stays as first entered.
        bool exists = prefs.Tags.Contains(clean, StringComparer.OrdinalIgnoreCase);

        if (exists == false)
        {
            prefs.Tags.Add(clean);
        }

        ApplyUserData(m_gradients[id]);
        Save();
    }

    public void RemoveTag(Guid id, string tag)
    {
        // Compares the tag as passed, untrimmed and ignoring case, so " sea" does not remove
        // "sea".
        GetPrefs(id).Tags.RemoveAll(
            x => string.Equals(x, tag, StringComparison.OrdinalIgnoreCase));

        ApplyUserData(m_gradients[id]);
        Save();
    }

    public void Save()
    {
        // Built-in gradients are left out because they come from the built-in file, but their
        // preferences are written; the preferences are copied into a new dictionary.
        GradientLibraryFile file = new()
        {
            Gradients = m_gradients.Values
                .Where(g => g.IsBuiltIn == false)
                .ToList(),

            Preferences = new Dictionary<Guid, GradientUserData>(
                m_preferences)
        };

        SaveGradientFile(m_pathUser, file);
    }

    /// <summary>
    /// Unknown Ids raise KeyNotFoundException and built-in entries raise InvalidOperationException,
    /// so callers get a user gradient or an exception.
    /// </summary>
    private GradientEntry GetUser(Guid id)
    {
        GradientEntry? gradient = m_gradients.GetValueOrDefault(id)
            ?? throw new KeyNotFoundException($"Gradient with ID '{id}' not found");

        if (gradient.IsBuiltIn == true)
        {
            throw new InvalidOperationException(
                "Cannot modify a built-in gradient");
        }

        return gradient;
    }

    private GradientUserData GetPrefs(Guid id)
    {
        if (m_gradients.ContainsKey(id) == false)
        {
            throw new KeyNotFoundException($"Gradient ID '{id}' not found");
        }

        // An empty preferences object is created and stored on first use, so any preference call
        // adds an entry that Save then writes.
        if (m_preferences.TryGetValue(id, out var prefs) == false)
        {
            prefs = new GradientUserData();
            m_preferences.Add(id, prefs);
        }

        return prefs;
    }

    /// <summary>
    /// Called for user and built-in entries alike. The stored analysis is kept only if it exists,
    /// its hash matches the current colors ignoring case, the analyzer version matches, and it has
    /// exactly 32 samples; failing any one reanalyzes and records the new hash and version.
    /// </summary>
    private void RefreshBuiltInAnalysis(GradientEntry gradient)
    {
        string hash = ComputeHash(gradient.Colors);

        if (gradient.Analysis is not null &&
            StringComparer.OrdinalIgnoreCase.Equals(
                gradient.ContentHash, hash) &&
            gradient.AnalyzerVersion == "2026-05-25-v1" &&
            gradient.Analysis.Samples?.Count == 32)
        {
            return;
        }

        gradient.Analysis = m_analyzer.Analyze(Unpack(gradient.Colors));
        gradient.ContentHash = hash;
        gradient.AnalyzerVersion = "2026-05-25-v1";
    }

    private static string ComputeHash(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>
    /// Checks for missing or corrupt data.
    /// </summary>
    /// <param name="entry">Gradient entry to check.</param>
    /// <exception cref="InvalidDataException">If data is missing or corrupt.</exception>
    private static void VerifyGradientData(GradientEntry entry)
    {
        // 512 * 3 is 1536, equal to BytesPerGradient; checking here lets a bad entry fail with its
        // name and Id before Unpack is reached.
        if (entry.Id == Guid.Empty ||
            entry.Colors is null ||
            entry.Colors.Length != 512 * 3)
        {
            throw new InvalidDataException(
                $"Gradient '{entry.Name}' [{entry.Id}] is corrupt (expected {512 * 3} bytes)");
        }
    }

    public const int StopCount = 512;
    public const int BytesPerGradient = StopCount * 3;

    public static byte[] Pack(Byte3[] colors)
    {
        ArgumentNullException.ThrowIfNull(colors);

        if (colors.Length != StopCount)
        {
            throw new ArgumentException(
                $"Gradient must contain {StopCount} colors",
                nameof(colors));
        }

        byte[] rgb = new byte[BytesPerGradient];

        // Stop i takes bytes 3i to 3i + 2 as R, G, B; stop 2, for example, fills bytes 6, 7 and 8.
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
        {
            throw new ArgumentException(
                $"Gradient data must be {BytesPerGradient} bytes", nameof(rgb));
        }

        Byte3[] colors = new Byte3[StopCount];

        for (int i = 0, o = 0; i < colors.Length; i++)
        {
            // C# evaluates arguments left to right, so the three increments read R, G and B in
            // that order.
            colors[i] = new Byte3(rgb[o++], rgb[o++], rgb[o++]);
        }

        return colors;
    }

    private static GradientLibraryFile LoadGradientFile(string path, bool required)
    {
        if (File.Exists(path) == false)
        {
            // Only the built-in file must exist; a missing user file gives an empty library file.
            if (required)
            {
                throw new FileNotFoundException(
                    "Shipped gradient library is missing", path);
            }

            return new GradientLibraryFile();
        }

        GradientLibraryFile? file =
            JsonConvert.DeserializeObject<GradientLibraryFile>(File.ReadAllText(path))
            ?? throw new InvalidDataException($"Gradient file is corrupt. Will not save! {path}");

        // Only format version 1 with a non-null gradient list is accepted; anything else throws
        // rather than loading partial data.
        if (file.Version != 1 || file.Gradients == null)
        {
            throw new InvalidDataException(
                $"Unsupported gradient format Will not save! {path}");
        }

        return file;
    }

    private static void SaveGradientFile(string path, GradientLibraryFile data)
    {
        // The temporary file goes in the target's own directory, so the final move is a rename
        // beside the target file.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        Directory.CreateDirectory(directory!);

        string temp = Path.Combine(
            directory!,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");

        try
        {
            string json = JsonConvert.SerializeObject(data, Formatting.None);

            // CreateNew fails rather than overwrite, and the random name keeps concurrent saves
            // from sharing a temporary file.
            using (FileStream stream = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (StreamWriter writer = new(stream))
            {
                writer.Write(json);
                writer.Flush();
                // Flush(true) asks the operating system to write the bytes to disk before the move
                // replaces the old file.
                stream.Flush(true);
            }

            // Replaces the target in one step, so readers find either the old file or the complete
            // new one.
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // Runs when serialization, writing or the move throws, so no partial temporary file is
            // left behind.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private void AddGradientToDictionary(GradientEntry gradient, bool builtIn,
        ref Dictionary<Guid, GradientEntry> dictionary)
    {
        VerifyGradientData(gradient);

        if (dictionary.ContainsKey(gradient.Id))
        {
            throw new InvalidDataException(
                $"Duplicate gradient ID detected ({gradient.Id})");
        }

        // The flag comes from which file the entry was read from, replacing any value the JSON
        // held, and is set before the analysis refresh.
        gradient.IsBuiltIn = builtIn;
        RefreshBuiltInAnalysis(gradient);

        dictionary.Add(gradient.Id, gradient);
    }
}
