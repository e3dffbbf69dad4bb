using System.Text.Json;
using VisionBotStudio.Core.Localization;

namespace SelroTro.Setup.Tests;

public sealed class LocalizationTests
{
    [Fact]
    public void LanguageIsTheSavedOneElseTheUiCulturesElseEnglish()
    {
        Assert.False(LanguageCatalog.IsSupported(null));
        Assert.False(LanguageCatalog.IsSupported("de"));
        // A supported saved language wins. Otherwise the UI culture's language is used, and
        // English when that is unsupported too.
        Assert.Equal("ar", LanguageCatalog.Resolve("ar", "ru-RU"));
        Assert.Equal("ru", LanguageCatalog.Resolve("de", "ru-RU"));
        Assert.Equal("en", LanguageCatalog.Resolve(null, "de-DE"));
    }

    [Fact]
    public void TextIsTheChosenLanguagesFormattedAndAnUnknownKeyItself()
    {
        var service = LocalizationService.Instance;
        // The service is a shared instance, so English is restored for the other tests.
        service.SetLanguage("ru");
        try
        {
            // Arguments are formatted into the text, and an unknown key comes back unchanged.
            Assert.Equal("Версия 1.2.3", service.Text("Setup.Version", "1.2.3"));
            Assert.Equal("Setup.Unknown", service.Text("Setup.Unknown"));
        }
        finally
        {
            service.SetLanguage("en");
        }
    }

    [Fact]
    public async Task SavedLanguageLoadsBack()
    {
        var folder = Path.Combine(Path.GetTempPath(), "selrotro-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(folder, "SelroTro", "language.txt");
        var store = new LanguagePreferenceStore();
        try
        {
            // A missing preference file loads as an empty string.
            Assert.Equal("", await store.LoadAsync(path));
            await store.SaveAsync(path, "ar");
            Assert.Equal("ar", await store.LoadAsync(path));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    [Fact]
    public void EveryCatalogHoldsEveryEnglishKey()
    {
        var english = Catalog("en").Keys;
        foreach (var language in LanguageCatalog.SupportedLanguages)
        {
            // Sorted key sets are compared, so key order within a catalog doesn't matter.
            Assert.Equal(english.Order(), Catalog(language.Code).Keys.Order());
        }
    }

    private static Dictionary<string, string> Catalog(string code)
    {
        using var stream = typeof(LanguageCatalog).Assembly.GetManifestResourceStream(
            $"VisionBotStudio.Core.Localization.Catalogs.{code}")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
