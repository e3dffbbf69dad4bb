namespace SelroTro.Setup;

/// <summary>The folder the wizard offers to install into.</summary>
internal static class InstallationDirectory
{
    internal static Task<string> ResolveAsync(string localAppData) =>
        Task.FromResult(Path.Combine(localAppData, "Programs", "Rensavia"));
}
