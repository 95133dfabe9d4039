/*
 * Launch tests against the shared patch server, each with a fresh scratch game folder holding a
 * copy of the built Conquer.exe.
 */
using static ZaltaRia.Tests.Support;

namespace ZaltaRia.Tests;

[Collection("patch server")]
public sealed class LaunchTests
{
    private readonly PatchServer server;
    private readonly string game = ScratchFolder();

    public LaunchTests(PatchServer server)
    {
        this.server = server;
        File.Copy(Path.Combine(Bin, "Conquer.exe"), Path.Combine(game, "Conquer.exe"));
    }

    private string Settings => Path.Combine(game, "GameSettings.ini");

    [Fact]
    public async Task RecoverPutsBackWhatTheLastLaunchChangedAndKeepsTheGamesOwnChanges()
    {
        File.WriteAllLines(Settings, new[] { "Display=Fullscreen", "Fps=30", "Language=en" });
        var last = new PlayerSettings { Display = PlayerSettings.Displays[1], Width = 1280, Height = 720 };
        // No FPS target or cursor fix is chosen, so no manifest is fetched and the URL need not
        // exist.
        await GameLaunch.StartAsync(Path.Combine(game, "Conquer.exe"), last, new Uri(server.Url("unused.json")));
        Assert.Equal(new[] { "Display=Window (sized)", "Fps=30", "Language=en", "Width=1280", "Height=720" }, File.ReadAllLines(Settings));
        File.AppendAllText(Settings, "Volume=5\n");

        DisplayLaunch.Recover(game, last);

        // Only the keys the last launch wrote are restored: Display goes back, Width and Height go
        // because the backup lacked them, Volume stays and the backup is deleted.
        Assert.Equal(new[] { "Display=Fullscreen", "Fps=30", "Language=en", "Volume=5" }, File.ReadAllLines(Settings));
        Assert.Single(Directory.GetFiles(game, "GameSettings*"));
    }

    [Fact]
    public async Task AClientThatIsNotTheApprovedBuildIsRefusedAndNotStarted()
    {
        server.Write("refuse/approved-client.json", $"{{\"sha256\":\"{new string('0', 64)}\"}}");
        var settings = new PlayerSettings { Fps = 60 };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            GameLaunch.StartAsync(Path.Combine(game, "Conquer.exe"), settings, new Uri(server.Url("refuse/approved-client.json"))));

        Assert.Contains("not the approved client build", error.Message);
        // The pause gives a wrongly started client time to write files before the folder is
        // checked.
        Thread.Sleep(2000);
        Assert.Equal(new[] { "Conquer.exe" }, Directory.GetFiles(game).Select(Path.GetFileName));
    }
}
