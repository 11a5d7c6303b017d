/*
 * Checks the process-wide LocalizationService: switching language, falling back to the English key
 * when no pack holds a text, formatted texts, and unknown codes. Both tests change shared state,
 * so the collection definition turns off parallel runs, and each test restores "en" in finally so
 * later tests see English.
 */
using FreeVideoConverter.Services;
using Xunit;

namespace FreeVideoConverter.Tests;

/// <summary>
/// The collection is matched by this name string, not by the class name that follows.
/// </summary>
[CollectionDefinition(nameof(LocalizationServiceTests), DisableParallelization = true)]
public sealed class LanguageSwitchCollection;

[Collection(nameof(LocalizationServiceTests))]
public sealed class LocalizationServiceTests
{
    [Fact]
    public void Text_UsesTheSelectedPackAndFallsBackToEnglish()
    {
        var localization = LocalizationService.Current;
        var changes = 0;
        // Counts LanguageChanged events. After the switch to "de" and back to "en", the count is
        // 2, one event per switch.
        EventHandler handler = (_, _) => changes++;
        localization.LanguageChanged += handler;
        try
        {
            localization.SetLanguage("de");

            Assert.Equal("de", localization.LanguageCode);
            Assert.Equal(1, changes);
            Assert.Equal("Ratensteuerung", localization.Text("Rate control"));
            // A key found in no pack comes back unchanged.
            Assert.Equal("A text that no pack holds", localization.Text("A text that no pack holds"));
            Assert.Equal("3 Projektelement(e) geladen", localization.Text("Loaded {0} project item(s)", 3));
            // German formatting writes 1.5 with a decimal comma, as "1,5 s".
            Assert.Equal("1,5 s", localization.Text("{0} s", 1.5));
        }
        finally
        {
            localization.SetLanguage("en");
            localization.LanguageChanged -= handler;
        }
        Assert.Equal(2, changes);
    }

    [Fact]
    public void SetLanguage_WithAnUnknownCodeSelectsEnglish()
    {
        var localization = LocalizationService.Current;
        try
        {
            localization.SetLanguage("fr");
            // A code with no pack selects English, which must also be one of the listed Languages.
            localization.SetLanguage("xx-YY");

            Assert.Equal("en", localization.LanguageCode);
            Assert.Equal("Rate control", localization.Text("Rate control"));
            Assert.Contains(LocalizationService.Languages, language => language.Code == localization.LanguageCode);
        }
        finally
        {
            localization.SetLanguage("en");
        }
    }
}
