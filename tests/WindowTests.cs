/*
 * Exercises MainWindow's launch and content loading without showing it, by setting its private
 * controls through reflection and awaiting its private async methods. Each test begins from a
 * reset output folder: version.dat is set to "1", and the settings, stub log and game settings
 * files are deleted so nothing carries over. Tests put files on the shared patch server and point
 * latestUrl in patcher-config.json at it. They then check the outcome through the log the started
 * client writes, a second window, or PlayerSettings.Load.
 */
using static ZaltaRia.Tests.Support;

namespace ZaltaRia.Tests;

/// <summary>The window's jobs, run in the test's own folder as the launcher runs in its own.</summary>
[Collection("patch server")]
public sealed class WindowTests
{
    private readonly PatchServer server;

    public WindowTests(PatchServer server)
    {
        this.server = server;
        // No message loop runs here, so the window's awaits resume on the pool instead of waiting for one.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        File.WriteAllText(Path.Combine(Bin, "version.dat"), "1");
        foreach (var file in new[] { "launcher-settings.json", "conquer-stub.log", "GameSettings.ini", "GameSettings.ini.launcher-backup" })
        {
            File.Delete(Path.Combine(Bin, file));
        }
    }

    [Fact]
    public async Task PlayStartsTheApprovedClientWithTheChosenSettingsAndTheNextStartShowsThem()
    {
        // The approved hash is taken from the Conquer.exe beside the tests, so the client in Bin
        // passes the check.
        server.Write("play/approved-client.json", $"{{\"sha256\":\"{Sha256(Path.Combine(Bin, "Conquer.exe"))}\"}}");
        WriteConfig(Bin, $"{{\"latestUrl\":\"{server.Url("play/latest.txt")}\"}}");
        using (var window = new MainWindow())
        {
            // A new window starts on the first fps choice, with width disabled until a sized
            // window display is chosen.
            Assert.Equal(0, Field<ComboBox>(window, "fpsChoice").SelectedIndex);
            Assert.False(Field<NumericUpDown>(window, "widthChoice").Enabled);
            Field<ComboBox>(window, "fpsChoice").SelectedIndex = 2;
            // Display index 1 is "Window (sized)", as the log check below shows, and that choice
            // enables the width and height fields.
            Field<ComboBox>(window, "displayChoice").SelectedIndex = 1;
            Field<NumericUpDown>(window, "widthChoice").Value = 1280;
            Field<NumericUpDown>(window, "heightChoice").Value = 800;
            Field<CheckBox>(window, "cursorChoice").Checked = true;
            await Call(window, "LaunchAsync");
        }

        var log = Path.Combine(Bin, "conquer-stub.log");
        // Waiting for the last expected line, CursorFix=1, means the stub has finished its log
        // before it is read.
        WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("CursorFix=1"));
        // Skip(1) drops the log's first line; fps index 2 shows up as Fps=60.
        Assert.Equal(new[] { "Display=Window (sized)", "Width=1280", "Height=800", "Fps=60", "CursorFix=1" }, File.ReadAllLines(log).Skip(1));

        // A second window must load the settings that the launch saved.
        using var next = new MainWindow();
        Assert.Equal(2, Field<ComboBox>(next, "fpsChoice").SelectedIndex);
        Assert.Equal(1, Field<ComboBox>(next, "displayChoice").SelectedIndex);
        Assert.True(Field<NumericUpDown>(next, "widthChoice").Enabled);
        Assert.Equal(1280, Field<NumericUpDown>(next, "widthChoice").Value);
        Assert.Equal(800, Field<NumericUpDown>(next, "heightChoice").Value);
        Assert.True(Field<CheckBox>(next, "cursorChoice").Checked);
    }

    [Fact]
    public async Task PlayReplacesACorruptSettingsFileAndStartsTheClient()
    {
        WriteConfig(Bin, $"{{\"latestUrl\":\"{server.Url("corrupt/latest.txt")}\"}}");
        // Truncated JSON makes the settings file unreadable.
        File.WriteAllText(Path.Combine(Bin, "launcher-settings.json"), "{\"Fps\":60,");
        using (var window = new MainWindow())
        {
            // A failed launch waits in an error box, so the launch runs aside and the test waits for it to end.
            var launch = Task.Run(() => Call(window, "LaunchAsync"));
            WaitFor(() => launch.IsCompleted);
            await launch;
        }

        WaitFor(() => File.Exists(Path.Combine(Bin, "conquer-stub.log")));
        // Once the corrupt file is replaced, Display falls back to the first entry of
        // PlayerSettings.Displays.
        Assert.Equal(PlayerSettings.Displays[0], PlayerSettings.Load().Display);
    }

    [Fact]
    public async Task OnlineContentFillsThePanelsAndEnablesOnlyHttpsLinks()
    {
        // Only the Discord link uses http, so only its button should stay disabled.
        server.Write("content/launcher-content.json", "{\"websiteUrl\":\"https://www.valvador.example/\",\"discordUrl\":\"http://discord.valvador.example/\",\"supportUrl\":\"https://www.valvador.example/support\"}");
        server.Write("content/patch-notes.txt", "  Patch 3\n- Arena rewards.\n");
        WriteConfig(Bin, $"{{\"latestUrl\":\"{server.Url("content/latest.txt")}\"}}");
        using var window = new MainWindow();
        await Call(window, "LoadOnlineContentAsync");

        Assert.True(Field<Button>(window, "websiteButton").Enabled);
        Assert.False(Field<Button>(window, "discordButton").Enabled);
        Assert.True(Field<Button>(window, "supportButton").Enabled);
        // The leading spaces and the trailing newline of the served notes are trimmed.
        Assert.Equal("Patch 3\n- Arena rewards.", Field<RichTextBox>(window, "notes").Text);
        // No events file is served, so the events panel shows its placeholder text.
        Assert.StartsWith("No active events published yet.", Field<RichTextBox>(window, "events").Text);
    }
}
