using System.Diagnostics;

namespace ZaltaRia;

/// <summary>
/// Writes the chosen settings into the client's GameSettings.ini in the game folder, keeping the
/// lines that stood there in a backup. Recover, before the next launch, puts back the keys that the
/// last launch wrote and leaves any other change the game made since.
/// </summary>
internal static class DisplayLaunch
{
    private const string SettingsName = "GameSettings.ini";
    private const string BackupName = "GameSettings.ini.launcher-backup";

    public static void Apply(string gameDir, PlayerSettings settings)
    {
        var file = Path.Combine(gameDir, SettingsName);
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        File.WriteAllLines(Path.Combine(gameDir, BackupName), lines);
        foreach (var change in Changes(settings))
        {
            Set(lines, change.Key, change.Value);
        }

        File.WriteAllLines(file, lines);
    }

    public static void Recover(string gameDir, PlayerSettings previous)
    {
        var backup = Path.Combine(gameDir, BackupName);
        if (!File.Exists(backup))
        {
            return;
        }

        var file = Path.Combine(gameDir, SettingsName);
        var original = File.ReadAllLines(backup);
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : new List<string>();
        foreach (var key in Changes(previous).Keys)
        {
            Set(lines, key, original.FirstOrDefault(l => l.StartsWith(key + "=", StringComparison.Ordinal))?.Substring(key.Length + 1));
        }

        File.WriteAllLines(file, lines);
        File.Delete(backup);
    }

    /// <summary>
    /// The keys a launch writes: the window mode always, the size only in the sized window mode, the
    /// FPS target only when one is chosen, and the cursor fix only when it is on.
    /// </summary>
    private static Dictionary<string, string> Changes(PlayerSettings settings)
    {
        var changes = new Dictionary<string, string> { ["Display"] = settings.Display };
        if (settings.Display == PlayerSettings.Displays[1])
        {
            changes["Width"] = settings.Width.ToString();
            changes["Height"] = settings.Height.ToString();
        }

        if (settings.Fps != 0)
        {
            changes["Fps"] = settings.Fps.ToString();
        }

        if (settings.CursorFix)
        {
            changes["CursorFix"] = "1";
        }

        return changes;
    }

    /// <summary>Replaces or appends the key's line; a null value removes it.</summary>
    private static void Set(List<string> lines, string key, string? value)
    {
        var index = lines.FindIndex(l => l.StartsWith(key + "=", StringComparison.Ordinal));
        if (index >= 0)
        {
            lines.RemoveAt(index);
        }

        if (value is not null)
        {
            lines.Insert(index >= 0 ? index : lines.Count, key + "=" + value);
        }
    }
}

internal static class GameLaunch
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// An FPS target or the cursor fix is only applied to the approved client build, so the client's
    /// SHA-256 is compared with approved-client.json first; then the settings are written and the
    /// client is started in its folder.
    /// </summary>
    public static async Task StartAsync(string gamePath, PlayerSettings settings, Uri approvedClientManifestUrl)
    {
        if (settings.Fps != 0 || settings.CursorFix)
        {
            using var doc = System.Text.Json.JsonDocument.Parse(await Client.GetStringAsync(approvedClientManifestUrl));
            var approved = doc.RootElement.GetProperty("sha256").GetString() ?? "";
            using var stream = File.OpenRead(gamePath);
            var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
            if (!actual.Equals(approved, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Conquer.exe is not the approved client build, so the FPS target and cursor fix cannot be applied. Run CHECK GAME, or choose Client default and turn the cursor fix off.");
            }
        }

        var gameDir = Path.GetDirectoryName(Path.GetFullPath(gamePath))!;
        DisplayLaunch.Apply(gameDir, settings);
        if (Process.Start(new ProcessStartInfo(gamePath) { WorkingDirectory = gameDir, UseShellExecute = false }) == null)
        {
            throw new InvalidOperationException("Conquer.exe could not be started.");
        }
    }
}
