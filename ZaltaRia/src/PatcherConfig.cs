namespace ZaltaRia;

/// <summary>patcher-config.json beside the launcher, bound case-insensitively.</summary>
internal sealed class PatcherConfig
{
    public string LatestUrl { get; set; } = "";
    public string? LauncherContentUrl { get; set; }
}

/// <summary>launcher-content.json on the patch server; a missing link stays null.</summary>
internal sealed class LauncherContentConfig
{
    public string? WebsiteUrl { get; set; }
    public string? DiscordUrl { get; set; }
    public string? SupportUrl { get; set; }
    public string? PatchNotesUrl { get; set; }
    public string? EventsUrl { get; set; }
}
