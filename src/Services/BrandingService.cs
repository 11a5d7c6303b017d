/*
 * Loads an optional branding.ini from beside the executable once, when the shared instance is
 * built, and exposes the app name, the website address and derived title strings for binding. Each
 * key is checked separately and falls back to its default when invalid, while any exception during
 * reading restores both defaults. Only AboutTitle raises PropertyChanged, on language changes,
 * because the other values are set only during construction.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;


namespace FreeVideoConverter.Services;

/// <summary>
/// Customizable application branding.  A white-label deployment can ship a UTF-8
/// <c>branding.ini</c> file without editing the executable:
/// <code>
/// # branding.ini
/// AppName=Acme Video Cutter
/// WebsiteUrl=https://example.com/
/// </code>
/// Missing or invalid configuration falls back to safe defaults.
/// </summary>
public sealed class BrandingService : INotifyPropertyChanged
{
    /// <summary>
    /// Initialized with the type, so the file is read once per process.
    /// </summary>
    public static BrandingService Current { get; } = new();

    public const string DefaultAppName = "Free Video Cutter Joiner";
    public const string DefaultWebsiteUrl = "https://videotool.example/";

    public string AppName { get; private set; } = DefaultAppName;
    public Uri WebsiteUri { get; private set; } = new(DefaultWebsiteUrl);
    public string WebsiteUrl => WebsiteUri.AbsoluteUri;
    public string DisplayTitle => AppName + " " + AppVersion;
    public string AboutTitle => LocalizationService.Current.Text("About {0}", AppName);
    /// <summary>
    /// An unset build number in an assembly version reads as -1, so it is clamped to zero. For
    /// example, version 3.2 with no build becomes "3.2.0". The revision is never shown.
    /// </summary>
    public string AppVersion => typeof(BrandingService).Assembly.GetName().Version is { } version
        ? $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}"
        : "8.1.0";

    public event PropertyChangedEventHandler? PropertyChanged;

    private BrandingService()
    {
        ReadConfiguration(Path.Combine(AppContext.BaseDirectory, "branding.ini"));
        LocalizationService.Current.LanguageChanged += (_, _) => PropertyChanged?.Invoke(this, new(nameof(AboutTitle)));
    }

    private void ReadConfiguration(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // A missing file, or one larger than 32 KiB (32,768 bytes), is ignored and the
            // defaults stay.
            if (!file.Exists || file.Length > 32 * 1024) return;

            foreach (string rawLine in File.ReadLines(path))
            {
                string line = rawLine.Trim();
                // Section headers are skipped but have no scope, so keys apply from anywhere in
                // the file.
                if (line.Length == 0 || line[0] is '#' or ';' or '[') continue;
                int separator = line.IndexOf('=');
                // Rejects lines with no '=' (-1) and lines with an empty key. Only the first '='
                // splits, so values may contain more of them.
                if (separator < 1) continue;

                string key = line[..separator].Trim();
                string value = line[(separator + 1)..].Trim();
                // Keys match case-insensitively, and a later line for the same key wins, even when
                // it resets an earlier valid value to the default.
                if (key.Equals("AppName", StringComparison.OrdinalIgnoreCase))
                {
                    AppName = value.Length is > 0 and <= 120 && !value.Any(char.IsControl)
                        ? value
                        : DefaultAppName;
                }
                else if (key.Equals("WebsiteUrl", StringComparison.OrdinalIgnoreCase))
                {
                    WebsiteUri = Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
                        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
                        && uri.Host.Length > 0 && uri.UserInfo.Length == 0
                        ? uri
                        : new(DefaultWebsiteUrl);
                }
            }
        }
        catch
        {
            AppName = DefaultAppName;
            WebsiteUri = new(DefaultWebsiteUrl);
        }
    }
}
