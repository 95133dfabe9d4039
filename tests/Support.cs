/*
 * Supplies the shared plumbing for these tests. A collection fixture starts the Python patch
 * server on a free loopback port over a fresh scratch folder, and helpers fill that folder with
 * text files and zip archives. Static helpers hash files, write the patcher config, reach private
 * fields and async methods by reflection, poll with a timeout, and run or end processes. Every
 * test in the "patch server" collection shares one server instance, and parallelization is off, so
 * tests run one at a time.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZaltaRia.Tests;

[CollectionDefinition("patch server")]
public sealed class PatchServerCollection : ICollectionFixture<PatchServer>
{
}

/// <summary>Runs stubs/patch-server/serve.py over a scratch folder that the tests fill.</summary>
public sealed class PatchServer : IDisposable
{
    public string Root { get; } = Support.ScratchFolder();
    private readonly int port;
    private readonly Process process;

    public PatchServer()
    {
        // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so the
        // server script can bind that port itself.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var repo = AppContext.BaseDirectory;
        // Walks up from the test output folder until it reaches a folder that holds "stubs", which
        // is taken as the repository root.
        while (!Directory.Exists(Path.Combine(repo, "stubs")))
        {
            repo = Path.GetDirectoryName(repo.TrimEnd(Path.DirectorySeparatorChar))!;
        }

        process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(repo, "stubs", "patch-server", "serve.py")}\" --root \"{Root}\" --port {port}") { UseShellExecute = false })!;
        // Polls until a TCP connect to the port succeeds, so no test sends a request before the
        // server listens; WaitFor fails the test after 30 seconds.
        Support.WaitFor(() =>
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        });
    }

    /// <summary>
    /// The path is appended as given, so Url("play/latest.txt") names latest.txt under the play
    /// folder of Root.
    /// </summary>
    public string Url(string path) => $"https://localhost:{port}/{path}";

    public void Write(string path, string text)
    {
        var full = Path.Combine(Root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    public void WriteZip(string path, string entryName, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Root, path))!);
        using var archive = ZipFile.Open(Path.Combine(Root, path), ZipArchiveMode.Create);
        // This writer is disposed before the archive, so the entry's text is flushed before the
        // archive is written out.
        using var writer = new StreamWriter(archive.CreateEntry(entryName).Open());
        writer.Write(text);
    }

    public void Dispose() => process.Kill();
}

internal static class Support
{
    public static string Bin => AppContext.BaseDirectory;

    public static string ScratchFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"))).FullName;

    public static string Sha256(string path) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(path)));

    public static void WriteConfig(string folder, string json) => File.WriteAllText(Path.Combine(folder, "patcher-config.json"), json);

    /// <summary>
    /// Reads a non-public instance field of the runtime type; a wrong name makes GetField return
    /// null and the call then throws.
    /// </summary>
    public static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// The named method must be a private, parameterless instance method returning a Task, which
    /// the caller awaits.
    /// </summary>
    public static Task Call(object owner, string name) => (Task)owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(owner, null)!;

    public static void WaitFor(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        // Checks the condition every 100 ms and fails the test once 30 seconds have passed.
        while (!condition())
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "Timed out waiting.");
            Thread.Sleep(100);
        }
    }

    /// <summary>Starts a managed .exe as a user would (Mono runs it) and returns its exit code.</summary>
    public static int Run(string exe, params string[] args)
    {
        // The working directory is the exe's own folder, so relative paths the program uses
        // resolve beside it.
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe)! };
        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        using var process = Process.Start(info)!;
        // Fails the test if the process is still running after 60 seconds.
        Assert.True(process.WaitForExit(60000), exe + " did not exit.");
        return process.ExitCode;
    }

    /// <summary>Ends the launchers a test started in its scratch folder.</summary>
    public static void KillUnder(string folder) => Process.Start("pkill", $"-f \"{folder}\"")!.WaitForExit();
}
