/*
 * One process-wide instance loads a JSON string catalog for each supported language from embedded
 * resources. It then serves texts in the current language code. LanguageChanged is raised only
 * when SetLanguage receives a code different from the current one.
 */
using System.Globalization;
using System.Text.Json;

namespace VisionBotStudio.Core.Localization;

/// <summary>The process-wide language and its catalog texts.</summary>
public sealed class LocalizationService
{
    /// <summary>
    /// Catalogs are loaded eagerly. A missing resource or a null JSON makes construction throw
    /// InvalidDataException carrying the language code.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _catalogs = LanguageCatalog.SupportedLanguages
        .ToDictionary(language => language.Code, language => LoadCatalog(language.Code));

    private LocalizationService()
    {
    }

    public static LocalizationService Instance { get; } = new();

    public string LanguageCode { get; private set; } = "en";

    public bool IsRightToLeft => LanguageCode == "ar";

    public event EventHandler? LanguageChanged;

    /// <summary>
    /// The code is not checked against the supported list. An unknown code makes Text fall back to
    /// English.
    /// </summary>
    public void SetLanguage(string code)
    {
        if (code == LanguageCode)
        {
            return;
        }

        LanguageCode = code;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Text(string key, params object[] arguments)
    {
        // Lookup order is the current language, then English, then the key itself. If "ar" lacks a
        // key that English has, the English text is returned.
        if (!(_catalogs.TryGetValue(LanguageCode, out var catalog) && catalog.TryGetValue(key, out var text))
            && !_catalogs["en"].TryGetValue(key, out text))
        {
            return key;
        }

        // string.Format runs only when arguments are given, so texts containing braces but used
        // without arguments are returned as they are.
        return arguments.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, arguments);
    }

    private static Dictionary<string, string> LoadCatalog(string code)
    {
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream(
            $"VisionBotStudio.Core.Localization.Catalogs.{code}") ?? throw new InvalidDataException(code);
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? throw new InvalidDataException(code);
    }
}
