namespace ZaltaRia;

/// <summary>The game settings chosen in the window, kept in launcher-settings.json beside the launcher.</summary>
internal sealed class PlayerSettings
{
    /// <summary>In the order of the window's FPS labels: 0 leaves the client's default, -1 is uncapped.</summary>
    public static readonly int[] FpsChoices = { 0, 30, 60, 120, 144, 165, 240, -1 };

    /// <summary>The window modes; index 1 is the sized window that uses Width and Height.</summary>
    public static readonly string[] Displays = { "Fullscreen", "Window (sized)", "Borderless window" };

    public int Fps { get; set; }
    public string Display { get; set; } = Displays[0];
    public int Width { get; set; } = 1024;
    public int Height { get; set; } = 768;
    public bool CursorFix { get; set; }

    private static string FilePath => Path.Combine(AppContext.BaseDirectory, "launcher-settings.json");

    /// <summary>A missing or corrupt file gives the defaults, so the next Save replaces it; a file that cannot be read throws.</summary>
    public static PlayerSettings Load()
    {
        if (!File.Exists(FilePath))
            return new PlayerSettings();
        try { return System.Text.Json.JsonSerializer.Deserialize<PlayerSettings>(File.ReadAllText(FilePath)) ?? new PlayerSettings(); }
        catch (System.Text.Json.JsonException) { return new PlayerSettings(); }
    }

    public void Save() => File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this));
}
