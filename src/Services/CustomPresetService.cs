using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using FreeVideoConverter.Models;

namespace FreeVideoConverter.Services;

/// <summary>
/// Keeps the user's custom presets (custom-presets.json) and reads and writes single-preset .fvcpreset files.
/// </summary>
public sealed class CustomPresetService
{
    public const int MaximumProfiles = 500;
    public const long MaximumStoreBytes = 1024 * 1024;
    public const long MaximumPresetFileBytes = 64 * 1024;
    private const int SchemaVersion = 1;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        MaxDepth = 16,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly string _storagePath;

    public CustomPresetService(string? storagePath = null)
    {
        _storagePath = storagePath ?? AppDataPaths.UnderProduct("custom-presets.json");
    }

    public List<CustomPresetProfile> Load()
    {
        if (!File.Exists(_storagePath)) return [];
        var document = Read(_storagePath, MaximumStoreBytes);
        if (document.Profiles is null || document.Profiles.Count > MaximumProfiles)
            throw new InvalidDataException("The custom preset list is missing or too long.");
        foreach (var profile in document.Profiles) Validate(profile);
        return document.Profiles;
    }

    public void Save(IReadOnlyCollection<CustomPresetProfile> profiles)
    {
        if (profiles.Count > MaximumProfiles)
            throw new InvalidDataException($"At most {MaximumProfiles} custom presets are supported.");
        Write(_storagePath, new PresetDocument { Profiles = profiles.ToList() }, MaximumStoreBytes);
    }

    /// <summary>Reads and checks a .fvcpreset file; the profile gets a fresh id so that importing twice adds two presets.</summary>
    public CustomPresetProfile Import(string path)
    {
        var document = Read(path, MaximumPresetFileBytes);
        var profile = document.Profile ?? throw new InvalidDataException("The preset file contains no preset.");
        Validate(profile);
        profile.Id = Guid.NewGuid().ToString("N");
        profile.ModifiedUtc = DateTimeOffset.UtcNow;
        return profile;
    }

    public static void Export(string path, CustomPresetProfile profile)
    {
        Validate(profile);
        Write(path, new PresetDocument { Profile = profile }, MaximumPresetFileBytes);
    }

    public static IEnumerable<CustomPresetProfile> Filter(IEnumerable<CustomPresetProfile> profiles, string query, bool favoritesOnly)
    {
        query = query?.Trim() ?? string.Empty;
        return profiles
            .Where(profile => (!favoritesOnly || profile.IsFavorite) &&
                              (query.Length == 0 ||
                               profile.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
                               profile.Summary.Contains(query, StringComparison.CurrentCultureIgnoreCase)))
            .OrderByDescending(profile => profile.IsFavorite)
            .ThenBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase);
    }

    private static void Validate(CustomPresetProfile? profile)
    {
        if (profile is null)
            throw new InvalidDataException("The custom preset list contains an empty preset.");
        if (string.IsNullOrWhiteSpace(profile.Name) || profile.Name.Length > 80 || profile.Name.Any(char.IsControl))
            throw new InvalidDataException("A custom preset name must have 1 to 80 printable characters.");
        if (!PresetCatalog.All.Any(preset => preset.Id == profile.BasePresetId))
            throw new InvalidDataException("A custom preset references an unknown output preset.");
        if (string.IsNullOrWhiteSpace(profile.Resolution) || profile.Resolution.Length > 64 || profile.Resolution.Any(char.IsControl) ||
            string.IsNullOrWhiteSpace(profile.FrameRate) || profile.FrameRate.Length > 64 || profile.FrameRate.Any(char.IsControl))
            throw new InvalidDataException("A custom preset resolution or frame rate is invalid.");
        if (!Enum.IsDefined(profile.HdrHandling) || !Enum.IsDefined(profile.RateMode)
            || profile.Quality is < 14 or > 36
            || profile.AudioBitrate is < 0 or > 10_000
            || profile.VideoBitrateKbps is < 100 or > 200_000
            || profile.TargetSizeMb is < 1 or > 1_000_000)
            throw new InvalidDataException("A custom preset contains output values outside the supported range.");
    }

    private static PresetDocument Read(string path, long maximumBytes)
    {
        var info = new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException("The custom preset file does not exist.", path);
        if (info.Length <= 0 || info.Length > maximumBytes)
            throw new InvalidDataException("The custom preset file is empty or exceeds the safe size limit.");
        PresetDocument? document;
        try
        {
            using var stream = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            document = JsonSerializer.Deserialize<PresetDocument>(stream, JsonOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The custom preset file is damaged.", exception);
        }
        if (document?.Schema != SchemaVersion)
            throw new InvalidDataException("This custom preset file version is not supported.");
        return document;
    }

    private static void Write(string path, PresetDocument document, long maximumBytes)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(document, JsonOptions);
        if (bytes.Length > maximumBytes)
            throw new InvalidDataException("The custom presets exceed the safe size limit.");
        var final = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(final)!);
        var temporary = final + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, final, true);
        }
        finally
        {
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch { }
        }
    }

    /// <summary>custom-presets.json holds Profiles; a .fvcpreset file holds one Profile.</summary>
    private sealed class PresetDocument
    {
        public int Schema { get; set; } = SchemaVersion;
        public List<CustomPresetProfile>? Profiles { get; set; }
        public CustomPresetProfile? Profile { get; set; }
    }
}
