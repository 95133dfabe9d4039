/*
 * Checks a remote manifest for a newer launcher build and, when one exists, downloads the launcher
 * and its helper. It verifies each by size, executable header and SHA-256, then starts the helper
 * with --apply so the running launcher can be replaced. CheckAndStartAsync drives this path: the
 * manifest address comes from patcher-config.json, the manifest is fetched over HTTPS through one
 * shared client that does not follow redirects, and any failure becomes a LauncherUpdateResult
 * instead of an exception. A separate migration path copies the running executable over both the
 * canonical and the legacy file name, keeping a .previous backup. It then hands off to
 * CleanupLegacyMigration in the newly started launcher.
 */
namespace ZaltaRia;

/// <summary>
/// ReadManifestAsync binds these properties case-insensitively; a field missing from the JSON stays
/// an empty string, which ValidateHttpsExe or ValidateHash then rejects.
/// </summary>
internal sealed class SelfUpdateManifest
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string UpdaterUrl { get; set; } = "";
    public string UpdaterSha256 { get; set; } = "";
}

/// <summary>
/// Started is true only once the helper process has been launched; on any failure OnlineVersion is
/// "?" and Message carries the exception text.
/// </summary>
internal sealed record LauncherUpdateResult(
    bool Started,
    bool UpdateAvailable,
    string CurrentVersion,
    string OnlineVersion,
    string Message);

internal static class SelfUpdate
{
    /// <summary>
    /// Each cap is checked twice: against Content-Length before the download and against the bytes
    /// actually written afterwards.
    /// </summary>
    private const long MaxLauncherBytes = 200L * 1024 * 1024;
    private const long MaxUpdaterBytes = 50L * 1024 * 1024;
    private const string CanonicalLauncherName = "LegacyConquerLauncher.exe";
    private const string UpdaterName = "LegacyUpdate.exe";
    private const string NewLauncherName = "LegacyConquerLauncher.new.exe";
    /// <summary>
    /// Shared by every request. With AllowAutoRedirect off, a 3xx reply is not a success status, so
    /// EnsureSuccessStatusCode throws instead of following it.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(45) };

    public static string CurrentVersionText
    {
        get
        {
            // Build is -1 when the assembly version has only two parts, and Math.Max turns it into
            // 0, so version 1.2 reads "1.2.0".
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
        }
    }

    public static string CurrentShortVersion
    {
        get
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            return $"{version.Major}.{version.Minor}";
        }
    }

    public static async Task<LauncherUpdateResult> CheckAndStartAsync()
    {
        var current = CurrentVersionText;
        try
        {
            var manifestUri = await ResolveManifestUriAsync();
            var manifest = await ReadManifestAsync(manifestUri);
            if (!Version.TryParse(manifest.Version, out var online))
            {
                throw new InvalidOperationException("Invalid launcher version in update manifest.");
            }

            var local = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
            if (online <= local)
            {
                return new LauncherUpdateResult(false, false, current, manifest.Version, $"Launcher {CurrentShortVersion} is up to date.");
            }

            // All four checks run before anything is downloaded, so a malformed manifest never
            // writes to disk.
            ValidateHttpsExe(manifest.Url, "launcher", out var launcherUri);
            ValidateHash(manifest.Sha256, "launcher");
            ValidateHttpsExe(manifest.UpdaterUrl, "update helper", out var updaterUri);
            ValidateHash(manifest.UpdaterSha256, "update helper");

            var baseDir = AppContext.BaseDirectory;
            var updaterPath = Path.Combine(baseDir, UpdaterName);
            // The helper is secured first because it is what applies the launcher; an existing
            // copy is reused when its hash already matches.
            await EnsureUpdaterAsync(updaterUri, manifest.UpdaterSha256, updaterPath);

            var newLauncherPath = Path.Combine(baseDir, NewLauncherName);
            // Removes any leftover from an earlier attempt before writing the new launcher.
            TryDelete(newLauncherPath);
            await DownloadVerifiedExeAsync(launcherUri, manifest.Sha256, newLauncherPath, MaxLauncherBytes);

            var targetExe = Path.Combine(baseDir, CanonicalLauncherName);
            // If ProcessPath is null the fallback equals targetExe, so the copy below is skipped.
            var processPathValue = Environment.ProcessPath ?? targetExe;
            // When running under another file name and no canonical file exists yet, the running
            // executable is copied there so the helper has a file to replace.
            if (!Path.GetFileName(processPathValue).Equals(CanonicalLauncherName, StringComparison.OrdinalIgnoreCase) &&
                !File.Exists(targetExe))
            {
                File.Copy(processPathValue, targetExe, true);
            }

            // The helper receives, in order: --apply, the file to replace, the new file, this
            // process id, and the expected hash; ArgumentList quotes each value so paths with
            // spaces survive.
            var startInfo = new System.Diagnostics.ProcessStartInfo(updaterPath)
            {
                WorkingDirectory = baseDir,
                UseShellExecute = false,
                ArgumentList = { "--apply", targetExe, newLauncherPath, Environment.ProcessId.ToString(), manifest.Sha256 }
            };
            if (System.Diagnostics.Process.Start(startInfo) == null)
            {
                throw new InvalidOperationException("Could not start LegacyUpdate.exe.");
            }

            return new LauncherUpdateResult(true, true, current, manifest.Version, $"Launcher {manifest.Version} downloaded and verified. Restarting...");
        }
        catch (Exception ex)
        {
            // Config, network, validation and start failures all end here, each reported as no
            // update being available.
            return new LauncherUpdateResult(false, false, current, "?", "Launcher update check unavailable: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns 0 once the migrated launcher has been started and 1 after any failure, restoring the
    /// backup when one exists.
    /// </summary>
    public static int ApplyLegacyMigration(string legacyTargetExe, int oldPid)
    {
        var currentExe = Environment.ProcessPath ?? throw new InvalidOperationException("Migration updater path unavailable.");
        var baseDir = Path.GetDirectoryName(Path.GetFullPath(legacyTargetExe)) ?? throw new InvalidOperationException("Legacy launcher directory unavailable.");
        var canonicalExe = Path.Combine(baseDir, CanonicalLauncherName);
        var backupExe = legacyTargetExe + ".previous";

        try
        {
            // Waits up to 30 seconds for the old launcher to exit; past the timeout it carries on,
            // and a locked file then makes a copy throw into the restore path.
            WaitForProcess(oldPid, TimeSpan.FromSeconds(30));
            TryDelete(backupExe);
            if (File.Exists(legacyTargetExe))
            {
                File.Copy(legacyTargetExe, backupExe, true);
            }

            // The canonical copy is written before the legacy one; on failure only the legacy
            // target is restored, and the canonical copy is left in place.
            File.Copy(currentExe, canonicalExe, true);
            File.Copy(currentExe, legacyTargetExe, true);

            // The arguments match CleanupLegacyMigration: this executable's path, this process id,
            // and the legacy target.
            var startInfo = new System.Diagnostics.ProcessStartInfo(canonicalExe)
            {
                WorkingDirectory = baseDir,
                UseShellExecute = false,
                ArgumentList = { "--cleanup-legacy-migration", currentExe, Environment.ProcessId.ToString(), legacyTargetExe }
            };

            if (System.Diagnostics.Process.Start(startInfo) == null)
            {
                throw new InvalidOperationException("Migrated launcher could not be started.");
            }

            return 0;
        }
        catch
        {
            try
            {
                if (File.Exists(backupExe))
                {
                    File.Copy(backupExe, legacyTargetExe, true);
                }
            }
            catch
            {
                // Leave the original app for the player to restore manually.
            }

            return 1;
        }
    }

    /// <summary>
    /// Waits for the migrating process to exit, then deletes its executable and the .previous
    /// backup.
    /// </summary>
    public static void CleanupLegacyMigration(string tempExe, int updaterPid, string legacyTargetExe)
    {
        try
        {
            WaitForProcess(updaterPid, TimeSpan.FromSeconds(15));
            // Skips deleting tempExe when it is the running executable itself. With a null
            // ProcessPath, Path.GetFullPath("") throws and the catch ends cleanup with nothing
            // deleted.
            if (!Path.GetFullPath(tempExe).Equals(Path.GetFullPath(Environment.ProcessPath ?? ""), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(tempExe);
            }

            TryDelete(legacyTargetExe + ".previous");
        }
        catch
        {
            // Migration stays successful even if temporary cleanup is blocked.
        }
    }

    /// <summary>
    /// Returns true only when the process runs under the old name ZaltaRia.exe and the
    /// canonical launcher beside it was started; any start failure throws and becomes false below.
    /// </summary>
    public static bool RedirectLegacyAliasIfNeeded()
    {
        try
        {
            var processName = Path.GetFileName(Environment.ProcessPath ?? "");
            if (!processName.Equals("ZaltaRia.exe", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var canonicalExe = Path.Combine(AppContext.BaseDirectory, CanonicalLauncherName);
            if (!File.Exists(canonicalExe))
            {
                return false;
            }

            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(canonicalExe)
            {
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<Uri> ResolveManifestUriAsync()
    {
        // The config must sit beside the executable, not in the working directory.
        var configPath = Path.Combine(AppContext.BaseDirectory, "patcher-config.json");
        if (!File.Exists(configPath))
        {
            throw new FileNotFoundException("patcher-config.json was not found.");
        }

        using var doc = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(configPath));
        if (!doc.RootElement.TryGetProperty("selfUpdateManifestUrl", out var manifestElement))
        {
            throw new InvalidOperationException("selfUpdateManifestUrl is missing from patcher-config.json.");
        }
        var manifest = manifestElement.GetString() ?? "";
        if (!Uri.TryCreate(manifest, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("selfUpdateManifestUrl must be HTTPS.");
        }

        // A URL ending in patcher-selfupdate.json is redirected to its sibling: relative
        // resolution replaces only the last segment, so .../updates/patcher-selfupdate.json
        // becomes .../updates/launcher-selfupdate.json.
        if (uri.AbsolutePath.EndsWith("/patcher-selfupdate.json", StringComparison.OrdinalIgnoreCase))
        {
            uri = new Uri(uri, "launcher-selfupdate.json");
        }

        return uri;
    }

    private static async Task<SelfUpdateManifest> ReadManifestAsync(Uri manifestUri)
    {
        using var response = await Client.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // Rejects only when Content-Length states more than 65,536 bytes; the pattern is false
        // when the header is absent.
        if (response.Content.Headers.ContentLength is > 64L * 1024)
        {
            throw new InvalidOperationException("Launcher update manifest is too large.");
        }

        var json = await response.Content.ReadAsStringAsync();
        // A JSON body of null deserializes to null and is turned into an exception.
        return System.Text.Json.JsonSerializer.Deserialize<SelfUpdateManifest>(json, new System.Text.Json.JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        }) ?? throw new InvalidOperationException("Launcher update manifest is empty.");
    }

    private static async Task EnsureUpdaterAsync(Uri updaterUri, string expectedHash, string updaterPath)
    {
        if (File.Exists(updaterPath))
        {
            var existingHash = await HashFileAsync(updaterPath);
            if (existingHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        // Downloads to a .download file and then moves it over the helper, so a failed download
        // never overwrites a working helper with a partial file.
        var tempPath = updaterPath + ".download";
        TryDelete(tempPath);
        await DownloadVerifiedExeAsync(updaterUri, expectedHash, tempPath, MaxUpdaterBytes);
        File.Move(tempPath, updaterPath, true);
    }

    private static async Task DownloadVerifiedExeAsync(Uri uri, string expectedHash, string outputPath, long maxBytes)
    {
        using var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        if (response.Content.Headers.ContentLength is { } length && length > maxBytes)
        {
            throw new InvalidOperationException("Downloaded update is too large.");
        }

        using (var input = await response.Content.ReadAsStreamAsync())
        using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await input.CopyToAsync(output);
            // Anything under 1024 bytes is rejected, as is anything over the cap when no
            // Content-Length was sent; both output streams are closed before the file is reopened
            // below.
            if (output.Length < 1024 || output.Length > maxBytes)
            {
                throw new InvalidOperationException("Downloaded update size is invalid.");
            }
        }

        // Reads the first two bytes and requires them to be 'M' and 'Z'; a mismatch deletes the
        // file.
        var header = new byte[2];
        using (var headerStream = File.OpenRead(outputPath))
        {
            await headerStream.ReadAsync(header);
        }

        if (header[0] != 'M' || header[1] != 'Z')
        {
            TryDelete(outputPath);
            throw new InvalidOperationException("Downloaded update is not a Windows executable.");
        }

        // The hash covers the whole written file; a mismatch deletes it so no unverified
        // executable is left on disk.
        var actualHash = await HashFileAsync(outputPath);
        if (!actualHash.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(outputPath);
            throw new InvalidOperationException("Downloaded update failed SHA-256 verification.");
        }
    }

    private static async Task<string> HashFileAsync(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = await System.Security.Cryptography.SHA256.HashDataAsync(stream);
        // Gives 64 uppercase hex characters; callers compare them case-insensitively with the
        // manifest's hash.
        return Convert.ToHexString(hash);
    }

    private static void ValidateHttpsExe(string text, string label, out Uri uri)
    {
        // AbsolutePath excludes the query string, so the .exe ending is judged on the path alone.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var parsed) ||
            parsed.Scheme != Uri.UriSchemeHttps ||
            !parsed.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Invalid {label} download URL.");
        }

        uri = parsed;
    }

    private static void ValidateHash(string hash, string label)
    {
        // A null hash is tested as an empty string and fails; exactly 64 hex digits are accepted
        // in either case.
        if (!System.Text.RegularExpressions.Regex.IsMatch(hash ?? "", "^[A-Fa-f0-9]{64}$"))
        {
            throw new InvalidOperationException($"{label} SHA-256 is missing or invalid.");
        }
    }

    private static void WaitForProcess(int pid, TimeSpan timeout)
    {
        try
        {
            // GetProcessById throws ArgumentException when no such process is running, which
            // counts as already exited; a timed-out wait returns without error.
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            process.WaitForExit((int)timeout.TotalMilliseconds);
        }
        catch (ArgumentException)
        {
            // Already exited.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best effort cleanup.
        }
    }
}
