using System.Diagnostics.CodeAnalysis;

namespace VisionBotStudio.Core.Localization;

/// <summary>A language the setup and the app are translated into.</summary>
public sealed record SupportedLanguage(string Code, string NativeName);

/// <summary>The supported languages and the choice among them.</summary>
public static class LanguageCatalog
{
    public static IReadOnlyList<SupportedLanguage> SupportedLanguages { get; } =
    [
        new("en", "English"),
        new("ru", "Русский"),
        new("ar", "العربية"),
    ];

    public static bool IsSupported([NotNullWhen(true)] string? code) =>
        code is not null && SupportedLanguages.Any(language => language.Code == code);

    public static string Resolve(string? savedCode, string? uiCultureName)
    {
        if (IsSupported(savedCode))
        {
            return savedCode;
        }

        var uiLanguage = uiCultureName?.Split('-')[0];
        return IsSupported(uiLanguage) ? uiLanguage : "en";
    }
}
