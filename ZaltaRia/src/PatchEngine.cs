/*
 * Downloads and unpacks numbered patch archives in order, recording progress in version.dat after
 * each one. The constructor reads patcher-config.json from the game folder and requires an
 * absolute HTTPS latestUrl. Every other server address is resolved relative to that URL, so the
 * patches and approved-client.json sit beside it. ApplyThroughAsync runs from the installed number
 * plus one up to a target, such as the one from ServerVersionAsync.
 */
using System.IO.Compression;

namespace ZaltaRia;

/// <summary>
/// Brings the game folder (the launcher's own folder) up to the patch server's latest number. The
/// latest file holds a plain number, patch N is N.zip beside it, and version.dat records the last
/// patch applied.
/// </summary>
internal sealed class PatchEngine
{
    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromMinutes(10) };
    private readonly string gameDir;
    private readonly Uri latestUri;

    public PatchEngine(string baseDir)
    {
        gameDir = baseDir;
        var json = File.ReadAllText(Path.Combine(baseDir, "patcher-config.json"));
        var config = System.Text.Json.JsonSerializer.Deserialize<PatcherConfig>(json, new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidOperationException("patcher-config.json is empty.");
        if (!Uri.TryCreate(config.LatestUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("latestUrl in patcher-config.json must be an absolute HTTPS address.");
        }

        latestUri = uri;
    }

    public string GamePath => Path.Combine(gameDir, "Conquer.exe");

    public Uri ApprovedClientManifestUrl => new(latestUri, "approved-client.json");

    private string VersionFile => Path.Combine(gameDir, "version.dat");

    /// <summary>
    /// A trailing newline is trimmed; a missing file or a non-integer throws.
    /// </summary>
    public int InstalledVersion() => int.Parse(File.ReadAllText(VersionFile).Trim());

    public async Task<int> ServerVersionAsync() => int.Parse((await Client.GetStringAsync(latestUri)).Trim());

    public async Task ApplyThroughAsync(int target, IProgress<string> progress)
    {
        // With 1 installed and a target of 3, patches 2 and 3 are applied; a target at or below
        // the installed number does nothing.
        for (var version = InstalledVersion() + 1; version <= target; version++)
        {
            progress.Report($"Downloading {version}.zip");
            var zipPath = Path.Combine(gameDir, $"{version}.zip.download");
            try
            {
                using (var response = await Client.GetAsync(new Uri(latestUri, $"{version}.zip"), HttpCompletionOption.ResponseHeadersRead))
                {
                    response.EnsureSuccessStatusCode();
                    using var input = await response.Content.ReadAsStreamAsync();
                    using var output = File.Create(zipPath);
                    await input.CopyToAsync(output);
                }

                // Entries with an empty Name are folders and are skipped; files overwrite existing
                // ones.
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries.Where(e => e.Name.Length > 0))
                    {
                        var path = Path.Combine(gameDir, entry.FullName);
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        entry.ExtractToFile(path, true);
                    }
                }
            }
            finally
            {
                File.Delete(zipPath);
            }

            // This is written only after a patch fully extracts, so a failure leaves the last
            // complete number and the next run resumes from there.
            File.WriteAllText(VersionFile, version.ToString());
            progress.Report($"Applied {version}.zip");
        }
    }
}
