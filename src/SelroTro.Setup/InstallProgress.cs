namespace SelroTro.Setup;

internal readonly record struct InstallProgress(int Percent, string Stage)
{
    internal static bool TryParse(string text, out InstallProgress value)
    {
        value = default;
        // Overlong lines are rejected before splitting.
        if (text.Length > 128) return false;
        string[] parts = text.Trim().TrimStart('\uFEFF').Split('|');
        // Only "percent|stage" with percent from 15 to 99 is accepted.
        if (parts.Length != 2 || !int.TryParse(parts[0], out int percent) || percent is < 15 or > 99)
            return false;
        // Stage becomes a localization key. Unknown names fail the parse.
        string? stage = parts[1] switch
        {
            "prepare" => "Setup.Progress.Prepare",
            "extract" => "Setup.Progress.Extract",
            "verify" => "Setup.Progress.Verify",
            "backup" => "Setup.Progress.Backup",
            "copy" => "Setup.Progress.Copy",
            "shortcuts" => "Setup.Progress.Shortcuts",
            "finish" => "Setup.Progress.Finish",
            _ => null
        };
        if (stage is null) return false;
        value = new(percent, stage);
        return true;
    }
}
