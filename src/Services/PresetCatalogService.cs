/*
 * Builds a sorted, searchable list of built-in and custom conversion presets, marking each with
 * hardware availability, favorite status and last-used time, and keeps favorites and recent use in
 * a small JSON preferences file. Preferences are read once into a cache under a lock and handed
 * out as copies. Changes clone the cached document, edit the clone, then sanitize it and write it
 * through a temporary file. The cache is replaced only after that write succeeds. GetCatalog
 * produces descriptors that Search then filters and reorders with the same sort rules.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

public sealed class PresetCatalogService
{
    public const int MaximumFavorites = 256;
    public const int MaximumRecent = 24;
    /// <summary>
    /// 256 * 1024 is 262,144 bytes. Larger files are ignored on read and refused on save.
    /// </summary>
    public const long MaximumPreferencesBytes = 256 * 1024;
    private const int SchemaVersion = 1;
    /// <summary>
    /// Property names match case-insensitively on read, and nesting deeper than 16 levels fails as
    /// a JsonException, which the fail-safe read turns into an empty document.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        MaxDepth = 16,
        PropertyNameCaseInsensitive = true
    };

    private readonly string _preferencesPath;
    /// <summary>
    /// Stays null until the first read, then holds the last loaded or successfully saved document.
    /// It is read and replaced only while holding _gate.
    /// </summary>
    private PreferencesDocument? _cached;
    private readonly object _gate = new();

    public PresetCatalogService(string? preferencesPath = null)
    {
        _preferencesPath = preferencesPath ?? AppDataPaths.UnderProduct("preset-browser.json");
    }

    /// <summary>
    /// Takes a cloned preferences snapshot, so the favorite and recent values stay consistent for
    /// the whole call even if another thread saves meanwhile.
    /// </summary>
    public IReadOnlyList<PresetDescriptor> GetCatalog(
        HardwareCapabilities hardware,
        IEnumerable<CustomPresetProfile>? customProfiles = null)
    {
        ArgumentNullException.ThrowIfNull(hardware);
        var state = LoadDocument();
        var favorites = new HashSet<string>(state.Favorites, StringComparer.OrdinalIgnoreCase);
        var result = new List<PresetDescriptor>(PresetCatalog.All.Count + 16);

        foreach (var preset in PresetCatalog.All)
        {
            var key = BuiltInKey(preset.Id);
            var availability = GetAvailability(preset, hardware);
            result.Add(new PresetDescriptor(
                key,
                preset,
                ResolveCategory(preset),
                false,
                null,
                availability.Available,
                availability.Reason,
                favorites.Contains(key),
                FindRecent(state, key)));
        }

        if (customProfiles is not null)
        {
            // Invalid profiles are dropped first, so the First lookup below always finds the base
            // preset that IsUsableCustomProfile already checked for.
            foreach (var profile in customProfiles.Where(IsUsableCustomProfile).OrderBy(value => value.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(value => value.Id, StringComparer.Ordinal))
            {
                var preset = PresetCatalog.All.First(value => value.Id == profile.BasePresetId);
                var key = CustomKey(profile.Id);
                var availability = GetAvailability(preset, hardware);
                result.Add(new PresetDescriptor(
                    key,
                    preset,
                    "Custom presets",
                    true,
                    profile,
                    availability.Available,
                    availability.Reason,
                    favorites.Contains(key) || profile.IsFavorite,
                    FindRecent(state, key)));
            }
        }

        // Favorites come first, then recently used ones, newest first. A null LastUsedUtc sorts
        // below any date when descending. Custom presets have category order -1 and lead among
        // otherwise equal entries. The ordinal key comparison settles ties between equal names.
        return result
            .OrderByDescending(value => value.IsFavorite)
            .ThenByDescending(value => value.LastUsedUtc)
            .ThenBy(value => CategoryOrder(value.Category))
            .ThenBy(value => value.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(value => value.CatalogKey, StringComparer.Ordinal)
            .ToArray();
    }

    public IReadOnlyList<PresetDescriptor> Search(
        IEnumerable<PresetDescriptor> catalog,
        string? query,
        string? category = null,
        bool favoritesOnly = false,
        bool recentOnly = false)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        var tokens = Tokenize(query);
        // A blank category or "All presets" disables the category filter. An empty query gives no
        // tokens, and All over no tokens is true, so every entry passes. Each token must appear as
        // a substring of the normalized search text, e.g. query "Héllo-World" becomes tokens
        // "hello" and "world".
        return catalog
            .Where(value =>
                (string.IsNullOrWhiteSpace(category) || category.Equals("All presets", StringComparison.Ordinal) || value.Category.Equals(category, StringComparison.Ordinal)) &&
                (!favoritesOnly || value.IsFavorite) &&
                (!recentOnly || value.LastUsedUtc is not null) &&
                tokens.All(token => Normalize(value.SearchDocument).Contains(token, StringComparison.Ordinal)))
            .OrderByDescending(value => value.IsFavorite)
            .ThenByDescending(value => value.LastUsedUtc)
            .ThenBy(value => CategoryOrder(value.Category))
            .ThenBy(value => value.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(value => value.CatalogKey, StringComparer.Ordinal)
            .ToArray();
    }

    public PresetCatalogPreferencesSnapshot LoadPreferences()
    {
        var state = LoadDocument();
        var favorites = new HashSet<string>(state.Favorites, StringComparer.OrdinalIgnoreCase);
        // Duplicate keys that differ only in case collapse into one entry holding their latest
        // time.
        var recent = state.Recent
            .GroupBy(value => value.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Max(value => value.UsedUtc), StringComparer.OrdinalIgnoreCase);
        return new PresetCatalogPreferencesSnapshot(favorites, recent);
    }

    public void SetFavorite(string catalogKey, bool favorite)
    {
        ValidateCatalogKey(catalogKey);
        lock (_gate)
        {
            // Working on a clone keeps the cache unchanged if the save throws.
            var state = Clone(LoadDocumentNoLock());
            state.Favorites.RemoveAll(value => value.Equals(catalogKey, StringComparison.OrdinalIgnoreCase));
            if (favorite)
            {
                // Removing any existing match first and inserting at index 0 moves a re-favorited
                // key to the front without duplicating it.
                state.Favorites.Insert(0, catalogKey);
            }

            state.Favorites = state.Favorites.Distinct(StringComparer.OrdinalIgnoreCase).Take(MaximumFavorites).ToList();
            SaveNoLock(state);
        }
    }

    public void RecordUsed(string catalogKey, DateTimeOffset? usedUtc = null)
    {
        ValidateCatalogKey(catalogKey);
        lock (_gate)
        {
            var state = Clone(LoadDocumentNoLock());
            state.Recent.RemoveAll(value => value.Key.Equals(catalogKey, StringComparison.OrdinalIgnoreCase));
            // An explicit usedUtc earlier than the Unix epoch, or more than a day after now, is
            // dropped by Sanitize during the save.
            state.Recent.Insert(0, new RecentEntry { Key = catalogKey, UsedUtc = usedUtc ?? DateTimeOffset.UtcNow });
            // Only the 24 newest entries survive, so an older timestamp passed in can fall off
            // immediately.
            state.Recent = state.Recent.OrderByDescending(value => value.UsedUtc).Take(MaximumRecent).ToList();
            SaveNoLock(state);
        }
    }

    /// <summary>
    /// Adds the imported profile to the caller's list, renaming it when its name clashes, then
    /// saves the whole list.
    /// </summary>
    public CustomPresetProfile ImportCustomPreset(
        string path,
        CustomPresetService customPresetService,
        IList<CustomPresetProfile> existing)
    {
        ArgumentNullException.ThrowIfNull(customPresetService);
        ArgumentNullException.ThrowIfNull(existing);
        var profile = customPresetService.Import(path);
        profile.Name = MakeUniqueName(profile.Name, existing.Select(value => value.Name));
        existing.Add(profile);
        customPresetService.Save(existing.ToArray());
        return profile;
    }

    public static void ExportCustomPreset(string path, CustomPresetProfile profile)
    {
        CustomPresetService.Export(path, profile);
    }

    public static string BuiltInKey(string presetId) => "builtin:" + presetId;
    /// <summary>
    /// A usable custom id is 32 hex digits, so a custom key is 39 characters and passes
    /// IsValidCatalogKey.
    /// </summary>
    public static string CustomKey(string profileId) => "custom:" + profileId;

    private static readonly HashSet<string> LegacyIds = new(StringComparer.Ordinal)
    {
        "avi-mpeg4", "wmv", "mpeg2", "3gp", "flv", "swf", "device-nokia", "device-blackberry", "gif"
    };
    private static readonly HashSet<string> DeviceIds = new(StringComparer.Ordinal)
    {
        "device-sony", "device-xbox", "device-samsung", "device-android", "device-apple"
    };
    private static readonly HashSet<string> WebIds = new(StringComparer.Ordinal)
    {
        "webm-vp9", "html5-webm", "youtube-ready"
    };

    /// <summary>
    /// Only presets in the "General" category are remapped. Any other category is kept as given.
    /// </summary>
    private static string ResolveCategory(ConversionPreset preset)
    {
        if (!preset.Category.Equals("General", StringComparison.Ordinal)) return preset.Category;
        if (!preset.SupportsVideo) return "Audio";
        if (LegacyIds.Contains(preset.Id)) return "Legacy";
        if (DeviceIds.Contains(preset.Id)) return "Devices";
        if (WebIds.Contains(preset.Id)) return "Web & creator";
        if (preset.Id == "mov-h264") return "Production";
        return "General";
    }

    private static (bool Available, string Reason) GetAvailability(ConversionPreset preset, HardwareCapabilities hardware)
    {
        if (preset.RequiredHardwareEncoder is null)
        {
            return (true, LocalizationService.Current.Text("Available"));
        }
        if (hardware.Supports(preset.RequiredHardwareEncoder))
        {
            return (true, LocalizationService.Current.Text("Available: {0}", HardwareName(preset.RequiredHardwareEncoder)));
        }
        // The suggested software preset follows the encoder prefix. Anything not starting with
        // hevc_ or av1_ points to H.264.
        var fallback = preset.RequiredHardwareEncoder.StartsWith("hevc_", StringComparison.Ordinal) ? "MP4 · H.265 / HEVC"
            : preset.RequiredHardwareEncoder.StartsWith("av1_", StringComparison.Ordinal) ? "MP4 · AV1"
            : "MP4 · H.264";
        return (false, LocalizationService.Current.Text("Unavailable: {0} could not start on this computer. Choose {1} for automatic software fallback.", HardwareName(preset.RequiredHardwareEncoder), fallback));
    }

    private PreferencesDocument LoadDocument()
    {
        // Returns a copy so callers cannot change the cached document outside the lock.
        lock (_gate) return Clone(LoadDocumentNoLock());
    }

    private PreferencesDocument LoadDocumentNoLock()
    {
        if (_cached is not null) return _cached;
        _cached = ReadDocumentFailSafe();
        return _cached;
    }

    /// <summary>
    /// A missing, empty or oversized file, and read, access, parse or unsupported-content errors,
    /// all give an empty document. Other exceptions still propagate.
    /// </summary>
    private PreferencesDocument ReadDocumentFailSafe()
    {
        try
        {
            var info = new FileInfo(_preferencesPath);
            if (!info.Exists || info.Length <= 0 || info.Length > MaximumPreferencesBytes)
            {
                return NewDocument();
            }
            using var stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            return Sanitize(JsonSerializer.Deserialize<PreferencesDocument>(stream, JsonOptions));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return NewDocument();
        }
    }

    private void SaveNoLock(PreferencesDocument document)
    {
        // Sanitizing here enforces the same limits and deduplication that apply on read, whatever
        // the caller changed.
        document = Sanitize(document);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        if (bytes.Length > MaximumPreferencesBytes)
        {
            throw new InvalidDataException("The preset browser preferences exceed the safe size limit.");
        }
        var final = Path.GetFullPath(_preferencesPath);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        var temporary = final + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            // The full content is written to the temporary file first, and overwriting the final
            // file happens only after that write completes. If either step throws, the cache keeps
            // the previous document.
            File.Move(temporary, final, true);
            _cached = document;
        }
        finally
        {
            // Removes any temporary file left after a failed write or move. Errors during this
            // cleanup are ignored so they do not hide the original exception.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    private static PreferencesDocument Sanitize(PreferencesDocument? source)
    {
        // A document with any other schema number is discarded entirely rather than partly read.
        if (source is null || source.Schema != SchemaVersion) return NewDocument();
        var favorites = (source.Favorites ?? [])
            .Where(IsValidCatalogKey)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaximumFavorites)
            .ToList();
        // Entries with invalid keys or times outside the window from the epoch to one day ahead
        // are dropped. For each key, case-insensitively, only the newest entry is kept, and the
        // list is capped at 24.
        var recent = (source.Recent ?? [])
            .Where(value => value is not null &&
                            IsValidCatalogKey(value.Key) &&
                            value.UsedUtc >= DateTimeOffset.UnixEpoch &&
                            value.UsedUtc <= DateTimeOffset.UtcNow.AddDays(1))
            .GroupBy(value => value.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.OrderByDescending(value => value.UsedUtc).First())
            .OrderByDescending(value => value.UsedUtc)
            .Take(MaximumRecent)
            .ToList();
        return new PreferencesDocument { Schema = SchemaVersion, Favorites = favorites, Recent = recent };
    }

    /// <summary>
    /// Copies each RecentEntry as well, because the entries are mutable and shared references would
    /// let edits reach the cache.
    /// </summary>
    private static PreferencesDocument Clone(PreferencesDocument source)
    {
        return new PreferencesDocument
        {
            Schema = source.Schema,
            Favorites = source.Favorites.ToList(),
            Recent = source.Recent.Select(value => new RecentEntry { Key = value.Key, UsedUtc = value.UsedUtc }).ToList()
        };
    }

    private static PreferencesDocument NewDocument() => new() { Schema = SchemaVersion };

    private static DateTimeOffset? FindRecent(PreferencesDocument state, string key)
    {
        return state.Recent.FirstOrDefault(value => value.Key.Equals(key, StringComparison.OrdinalIgnoreCase))?.UsedUtc;
    }

    /// <summary>
    /// The id must be a GUID in "N" form, 32 hex digits with no hyphens. The name must be
    /// non-blank, at most 80 characters and free of control characters, and the base preset must
    /// exist.
    /// </summary>
    private static bool IsUsableCustomProfile(CustomPresetProfile? profile)
    {
        return profile is not null &&
               Guid.TryParseExact(profile.Id, "N", out _) &&
               !string.IsNullOrWhiteSpace(profile.Name) &&
               profile.Name.Length <= 80 &&
               !profile.Name.Any(char.IsControl) &&
               PresetCatalog.All.Any(value => value.Id == profile.BasePresetId);
    }

    /// <summary>
    /// For example, if "Clip" is taken, it tries "Clip (2)", "Clip (3)" and so on up to 201, 200
    /// attempts in all. The base name is cut to 80 minus the suffix length, e.g. 76 for " (2)", so
    /// results stay within the 80-character profile limit.
    /// </summary>
    private static string MakeUniqueName(string requested, IEnumerable<string> existingNames)
    {
        var names = existingNames.ToHashSet(StringComparer.CurrentCultureIgnoreCase);
        if (!names.Contains(requested)) return requested;
        for (var index = 2; index <= 201; index++)
        {
            var suffix = $" ({index})";
            var candidate = requested[..Math.Min(requested.Length, 80 - suffix.Length)].TrimEnd() + suffix;
            if (!names.Contains(candidate)) return candidate;
        }
        throw new InvalidDataException("A unique custom preset name could not be created.");
    }

    /// <summary>
    /// Produces at most 16 distinct tokens, each already in the same normalized form as the search
    /// text.
    /// </summary>
    private static string[] Tokenize(string? query)
    {
        return Normalize(query ?? string.Empty)
            .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal)
            .Take(16)
            .ToArray();
    }

    /// <summary>
    /// Decomposes accented letters and drops their combining marks, lowercases letters and digits,
    /// and turns each run of other characters into one space. Starting with previousSeparator true
    /// skips leading separators, and Trim removes a trailing one, e.g. " Café--HD " becomes "cafe
    /// hd".
    /// </summary>
    private static string Normalize(string value)
    {
        var decomposed = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder(decomposed.Length);
        var previousSeparator = true;
        foreach (var character in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(char.ToLowerInvariant(character));
                previousSeparator = false;
            }
            else if (!previousSeparator)
            {
                builder.Append(' ');
                previousSeparator = true;
            }
        }
        return builder.ToString().Trim();
    }

    private static string HardwareName(string encoder)
    {
        if (encoder.EndsWith("_nvenc", StringComparison.Ordinal)) return "NVIDIA NVENC (" + encoder + ")";
        if (encoder.EndsWith("_qsv", StringComparison.Ordinal)) return "Intel Quick Sync (" + encoder + ")";
        // Any encoder that does not end in _nvenc or _qsv is labelled AMD AMF.
        return "AMD AMF (" + encoder + ")";
    }

    /// <summary>
    /// Known categories sort by their position in PresetCategories.All. "Custom presets" gets -1
    /// unless that list contains it, and unknown categories go last.
    /// </summary>
    private static int CategoryOrder(string category)
    {
        for (var index = 0; index < PresetCategories.All.Count; index++)
        {
            if (PresetCategories.All[index].Equals(category, StringComparison.Ordinal)) return index;
        }
        return category.Equals("Custom presets", StringComparison.Ordinal) ? -1 : int.MaxValue;
    }

    private static void ValidateCatalogKey(string value)
    {
        if (!IsValidCatalogKey(value)) throw new ArgumentException("The preset catalog key is invalid.", nameof(value));
    }

    /// <summary>
    /// Allows up to 128 characters, limited to ASCII letters, digits and '-', '_', ':' and '.',
    /// which covers both the "builtin:" and "custom:" key forms.
    /// </summary>
    private static bool IsValidCatalogKey(string? value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value.Length <= 128 &&
               value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '_' or ':' or '.');
    }

    private sealed class PreferencesDocument
    {
        public int Schema { get; set; } = SchemaVersion;
        public List<string> Favorites { get; set; } = [];
        public List<RecentEntry> Recent { get; set; } = [];
    }

    private sealed class RecentEntry
    {
        public string Key { get; set; } = string.Empty;
        public DateTimeOffset UsedUtc { get; set; }
    }
}
