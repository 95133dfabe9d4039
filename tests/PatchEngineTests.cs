/*
 * Tests PatchEngine against the shared patch server, each with a fresh scratch folder as the game
 * directory. Messages records progress reports so their order can be checked.
 */
using static ZaltaRia.Tests.Support;

namespace ZaltaRia.Tests;

[Collection("patch server")]
public sealed class PatchEngineTests
{
    private readonly PatchServer server;
    private readonly string game = ScratchFolder();

    public PatchEngineTests(PatchServer server) => this.server = server;

    private sealed class Messages : IProgress<string>
    {
        public List<string> Seen { get; } = new();
        public void Report(string value) => Seen.Add(value);
    }

    [Fact]
    public void ConfigurationAndInstalledVersionRules()
    {
        // Without patcher-config.json the constructor fails while reading it; after that, an http
        // address is refused.
        Assert.Throws<FileNotFoundException>(() => new PatchEngine(game));
        WriteConfig(game, "{\"latestUrl\":\"http://localhost/latest.txt\"}");
        Assert.Throws<InvalidOperationException>(() => new PatchEngine(game));

        WriteConfig(game, "{\"latestUrl\":\"https://localhost/latest.txt\"}");
        var engine = new PatchEngine(game);
        Assert.Throws<FileNotFoundException>(() => engine.InstalledVersion());
        // The trailing CRLF is trimmed before parsing.
        File.WriteAllText(Path.Combine(game, "version.dat"), "7\r\n");
        Assert.Equal(7, engine.InstalledVersion());
    }

    [Fact]
    public async Task AppliesEachMissingPatchInOrder()
    {
        server.Write("patch/latest.txt", "3\n");
        server.WriteZip("patch/2.zip", "data/level.txt", "two");
        server.WriteZip("patch/3.zip", "data/level.txt", "three");
        WriteConfig(game, $"{{\"latestUrl\":\"{server.Url("patch/latest.txt")}\"}}");
        File.WriteAllText(Path.Combine(game, "version.dat"), "1");
        var engine = new PatchEngine(game);
        var messages = new Messages();

        // With 1 installed and 3 on the server, 2.zip and then 3.zip are applied, so the later
        // content wins in level.txt.
        await engine.ApplyThroughAsync(await engine.ServerVersionAsync(), messages);

        Assert.Equal(new[] { "Downloading 2.zip", "Applied 2.zip", "Downloading 3.zip", "Applied 3.zip" }, messages.Seen);
        Assert.Equal(3, engine.InstalledVersion());
        Assert.Equal("three", File.ReadAllText(Path.Combine(game, "data", "level.txt")));
    }

    [Fact]
    public async Task AMissingPatchStopsTheRunAtTheLastAppliedPatch()
    {
        // Only 2.zip exists under broken/, so the test expects the request for 3.zip to fail with
        // HttpRequestException. version.dat should keep 2 from the patch that finished.
        server.WriteZip("broken/2.zip", "data/level.txt", "two");
        WriteConfig(game, $"{{\"latestUrl\":\"{server.Url("broken/latest.txt")}\"}}");
        File.WriteAllText(Path.Combine(game, "version.dat"), "1");
        var engine = new PatchEngine(game);

        await Assert.ThrowsAsync<HttpRequestException>(() => engine.ApplyThroughAsync(4, new Messages()));

        Assert.Equal(2, engine.InstalledVersion());
    }
}
