using System.Globalization;

namespace FreeVideoConverter.Services;

public sealed record LanguageOption(string Code, string NativeName);

/// <summary>
/// Translates the English texts of the user interface, the services and the command line into the
/// selected language. Texts that no language pack holds stay in English.
/// </summary>
public sealed partial class LocalizationService
{
    public static IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new("en", "English"),
        new("zh-CN", "简体中文"),
        new("zh-TW", "繁體中文"),
        new("es", "Español"),
        new("pt-BR", "Português (Brasil)"),
        new("de", "Deutsch"),
        new("fr", "Français"),
        new("ja", "日本語"),
        new("ko", "한국어"),
        new("ru", "Русский")
    ];

    public static LocalizationService Current { get; } = new();

    private readonly Dictionary<string, Dictionary<string, string>> _packs = new(StringComparer.OrdinalIgnoreCase);

    private LocalizationService()
    {
        foreach (var language in Languages.Skip(1))
            _packs[language.Code] = new Dictionary<string, string>(StringComparer.Ordinal);
        SharedVideoTranslations.Merge(_packs);
        EncodingTranslations.Merge(_packs);
        OnlineFeatureTranslations.Merge(_packs);
    }

    public event EventHandler? LanguageChanged;

    public string LanguageCode { get; private set; } = "en";

    public CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo("en");

    public void SetLanguage(string code)
    {
        var language = Languages.FirstOrDefault(option => string.Equals(option.Code, code, StringComparison.OrdinalIgnoreCase)) ?? Languages[0];
        if (language.Code == LanguageCode) return;
        LanguageCode = language.Code;
        Culture = CultureInfo.GetCultureInfo(language.Code);
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Text(string english, params object?[] args)
    {
        var text = _packs.TryGetValue(LanguageCode, out var pack) && pack.TryGetValue(english, out var translated)
            ? translated
            : english;
        return args.Length == 0 ? text : string.Format(Culture, text, args);
    }
}
