/*
 * Runs the built LegacyUpdate.exe and the launcher as separate processes in a scratch folder. It
 * checks their exit codes, the files they leave behind and the processes they start. It also
 * checks SelfUpdate.CheckAndStartAsync against manifests served by the patch server.
 */
using System.Diagnostics;
using static ZaltaRia.Tests.Support;

namespace ZaltaRia.Tests;

[Collection("patch server")]
public sealed class SelfUpdateTests
{
    private readonly PatchServer server;
    private readonly string scratch = ScratchFolder();

    public SelfUpdateTests(PatchServer server) => this.server = server;

    private string InScratch(string name) => Path.Combine(scratch, name);

    /// <summary>The helper beside an old launcher, with a new one (the client stand-in, which logs when started).</summary>
    private int RunHelper(string sha256)
    {
        // Lays out the fixed names Apply demands: a text file as the old launcher, and the built
        // Conquer.exe as the new file, whose start shows up as conquer-stub.log.
        File.Copy(Path.Combine(Bin, "LegacyUpdate.exe"), InScratch("LegacyUpdate.exe"));
        File.WriteAllText(InScratch("LegacyConquerLauncher.exe"), "old launcher");
        File.Copy(Path.Combine(Bin, "Conquer.exe"), InScratch("LegacyConquerLauncher.new.exe"));
        // PID 999999 is taken to be no running process, so the helper skips the wait.
        return Run(InScratch("LegacyUpdate.exe"), "--apply", InScratch("LegacyConquerLauncher.exe"), InScratch("LegacyConquerLauncher.new.exe"), "999999", sha256);
    }

    [Fact]
    public void HelperReplacesTheLauncherAndRestartsIt()
    {
        // The expected hash is the real hash of the file being installed, so both of the helper's
        // hash checks pass.
        var newBuild = Sha256(Path.Combine(Bin, "Conquer.exe"));

        Assert.Equal(0, RunHelper(newBuild));

        Assert.Equal(newBuild, Sha256(InScratch("LegacyConquerLauncher.exe")));
        Assert.False(File.Exists(InScratch("LegacyConquerLauncher.exe.previous")));
        Assert.Contains("Launcher update completed successfully.", File.ReadAllText(InScratch("launcher-update.log")));
        // The restarted program writes its log on its own schedule, so the test polls for it.
        WaitFor(() => File.Exists(InScratch("conquer-stub.log")));
    }

    [Fact]
    public void HelperWithAWrongHashKeepsTheOldLauncher()
    {
        // With a wrong hash the helper exits 1 before any backup or move, so the old text stays.
        Assert.Equal(1, RunHelper(new string('A', 64)));

        Assert.Equal("old launcher", File.ReadAllText(InScratch("LegacyConquerLauncher.exe")));
        Assert.Contains("UPDATE FAILED", File.ReadAllText(InScratch("launcher-update.log")));
    }

    [Fact]
    public void HelperWithWrongArgumentsExits2() =>
        Assert.Equal(2, Run(Path.Combine(Bin, "LegacyUpdate.exe"), "--apply", "a.exe", "b.exe", "1"));

    [Fact]
    public async Task CheckReportsUpToDateAndFailsOnAnInvalidManifestWritingNothing()
    {
        WriteConfig(Bin, $"{{\"latestUrl\":\"{server.Url("self/latest.txt")}\",\"selfUpdateManifestUrl\":\"{server.Url("self/launcher-selfupdate.json")}\"}}");
        server.Write("self/launcher-selfupdate.json", "{\"version\":\"1.0.0\"}");
        var current = await SelfUpdate.CheckAndStartAsync();
        Assert.False(current.Started);
        Assert.Equal("1.0.0", current.OnlineVersion);
        Assert.Contains("up to date", current.Message);

        var hash = new string('A', 64);
        // There are two invalid manifests, one with a malformed launcher hash and one with a
        // plain-HTTP URL. Each must be refused with OnlineVersion "?" and must leave no download
        // or updater file in Bin.
        foreach (var (url, sha256) in new[] { (server.Url("self/new.exe"), "not-a-hash"), ("http://localhost/new.exe", hash) })
        {
            server.Write("self/launcher-selfupdate.json", $"{{\"version\":\"9.0.0\",\"url\":\"{url}\",\"sha256\":\"{sha256}\",\"updaterUrl\":\"{server.Url("self/LegacyUpdate.exe")}\",\"updaterSha256\":\"{hash}\"}}");
            var failed = await SelfUpdate.CheckAndStartAsync();
            Assert.False(failed.Started);
            Assert.Equal("?", failed.OnlineVersion);
            Assert.False(File.Exists(Path.Combine(Bin, "LegacyConquerLauncher.new.exe")));
            Assert.False(File.Exists(Path.Combine(Bin, "LegacyUpdate.exe.download")));
        }
    }

    /// <summary>A scratch folder holding the built launcher under the given names, with its libraries.</summary>
    private void PlaceLauncher(params string[] names)
    {
        // The launcher's libraries are copied as well, so the copy can start outside Bin.
        foreach (var library in Directory.GetFiles(Bin, "System.*.dll").Concat(Directory.GetFiles(Bin, "Microsoft.Bcl.*.dll")))
        {
            File.Copy(library, InScratch(Path.GetFileName(library)));
        }

        foreach (var name in names)
        {
            File.Copy(Path.Combine(Bin, "LegacyConquerLauncher.exe"), InScratch(name));
        }
    }

    [Fact]
    public void LegacyMigrationCopiesTheLauncherOverBothNamesAndCleansUp()
    {
        PlaceLauncher("migrating.exe");
        File.WriteAllText(InScratch("ZaltaRia.exe"), "old launcher");
        try
        {
            // Runs the launcher under a temporary name with the migration arguments against a
            // ZaltaRia.exe that holds text. Afterwards both ZaltaRia.exe and
            // LegacyConquerLauncher.exe must carry the launcher's hash.
            Assert.Equal(0, Run(InScratch("migrating.exe"), "--apply-legacy-migration", InScratch("ZaltaRia.exe"), "999999"));

            var launcher = Sha256(Path.Combine(Bin, "LegacyConquerLauncher.exe"));
            Assert.Equal(launcher, Sha256(InScratch("ZaltaRia.exe")));
            Assert.Equal(launcher, Sha256(InScratch("LegacyConquerLauncher.exe")));
            // The temporary copy and the .previous backup are removed later, after the migration
            // exits, so this waits for them.
            WaitFor(() => !File.Exists(InScratch("migrating.exe")) && !File.Exists(InScratch("ZaltaRia.exe.previous")));
        }
        finally
        {
            KillUnder(scratch);
        }
    }

    [Fact]
    public void LegacyAliasStartsTheCanonicalLauncherAndExits()
    {
        PlaceLauncher("ZaltaRia.exe", "LegacyConquerLauncher.exe");
        try
        {
            // Starting the alias with no arguments must return 0 and leave
            // LegacyConquerLauncher.exe running.
            Assert.Equal(0, Run(InScratch("ZaltaRia.exe")));

            WaitFor(() =>
            {
                // pgrep -f matches against full command lines and exits 0 when some process
                // matches.
                using var search = Process.Start(new ProcessStartInfo("pgrep", $"-f \"{InScratch("LegacyConquerLauncher.exe")}\"") { UseShellExecute = false })!;
                search.WaitForExit();
                return search.ExitCode == 0;
            });
        }
        finally
        {
            KillUnder(scratch);
        }
    }
}
