/*
 * Stores user preferences as a JSON file, by default under the product's app-data folder. Load
 * falls back to defaults when the file is absent, unreadable or deserializes to null. Save creates
 * the folder and replaces the whole file with indented JSON.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FreeVideoConverter.Services;

/// <summary>
/// Persists per-user preferences (JSON) so the app remembers the last mode,
/// theme selection and export options between launches.
/// </summary>
public class AppSettings
{
    /// <summary>
    /// These initializers are the defaults for a fresh install and for keys absent from a file,
    /// because the deserializer sets only properties present in the JSON.
    /// </summary>
    public string ThemeMode { get; set; } = "Monochrome";
    public string Mode { get; set; } = "cut"; // "cut" or "join"
    public string OutputDirectory { get; set; } = "";
    public string LastPresetId { get; set; } = "mp4-h264";
    public string Resolution { get; set; } = "Source";
    public string FrameRate { get; set; } = "Source";
    public bool UseHardwareAcceleration { get; set; }
    public bool PreserveMetadata { get; set; } = true;
    public bool PreserveAllTracks { get; set; } = true;
    public string HdrHandling { get; set; } = "Auto";
    public string RateMode { get; set; } = "Quality";
    public int VideoBitrateKbps { get; set; } = 8000;
    public int TargetSizeMb { get; set; } = 100;
    public bool TwoPass { get; set; }
    public string JoinStrategy { get; set; } = "Auto";
    public string Language { get; set; } = "en";
    public bool CheckYtDlpUpdatesOnStartup { get; set; }
}

/// <summary>
/// Save/load for AppSettings with tolerance for missing keys (older config files).
/// </summary>
public class AppSettingsService
{
    public AppSettingsService(string? filePath = null) => FilePath = filePath ?? AppDataPaths.UnderProduct("settings.json");

    public string FilePath { get; }

    public AppSettings Load()
    {
        if (!File.Exists(FilePath))
            return new AppSettings();

        try
        {
            var json = File.ReadAllText(FilePath);
            // A file holding the JSON literal null deserializes to null, which is replaced by
            // defaults. Malformed JSON and read errors are caught and also give defaults.
            return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        var directory = Path.GetDirectoryName(FilePath);
        // A bare file name has no directory part, so no folder is created for it.
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        var options = new JsonSerializerOptions { WriteIndented = true };
        var json = JsonSerializer.Serialize(settings, options);
        File.WriteAllText(FilePath, json);
    }
}
