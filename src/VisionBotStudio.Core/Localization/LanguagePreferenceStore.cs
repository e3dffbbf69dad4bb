/*
 * Keeps the chosen language code as plain text in a file, by default under local application data.
 * Loading trims whitespace and returns an empty string when the file is missing.
 */
namespace VisionBotStudio.Core.Localization;

/// <summary>The language the user chose, kept beside the app's local data.</summary>
public sealed class LanguagePreferenceStore
{
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelroTro", "language.txt");

    public async Task<string> LoadAsync(string path) =>
        File.Exists(path) ? (await File.ReadAllTextAsync(path)).Trim() : "";

    public async Task SaveAsync(string path, string? code)
    {
        // Resolving to a full path first gives even a bare file name a parent folder to create
        // before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await File.WriteAllTextAsync(path, code);
    }
}
