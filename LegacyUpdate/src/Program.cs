/*
 * Replaces a running launcher executable with a downloaded build and restarts it, driven only by
 * command-line arguments. Main checks the argument shape and passes the two paths, the old process
 * id and the expected SHA-256 to Apply. Apply confines both paths to the helper's own folder and
 * two fixed file names, waits for the old process, checks the hash and keeps a .previous backup.
 * It then moves the new file over the target with retries, re-hashes it and starts it. Any
 * exception is logged to launcher-update.log beside the helper, the backup is copied back and 1 is
 * returned; 0 means success and 2 a malformed command line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Program
{
    /// <summary>
    /// These are the only file names Apply accepts for the target and the downloaded file, compared
    /// case-insensitively; any other name aborts the update.
    /// </summary>
    private const string AllowedLauncherName = "LegacyConquerLauncher.exe";
    private const string AllowedNewName = "LegacyConquerLauncher.new.exe";

    [STAThread]
    private static int Main(string[] args)
    {
        // The command line must be exactly --apply, the target path, the new file path, the old
        // PID and 64 hex characters; a four-argument call fails the length test and exits 2.
        if (args.Length != 5 ||
            !args[0].Equals("--apply", StringComparison.OrdinalIgnoreCase) ||
            !int.TryParse(args[3], out var oldPid) ||
            !Regex.IsMatch(args[4], "^[A-Fa-f0-9]{64}$"))
        {
            return 2;
        }

        return Apply(args[1], args[2], oldPid, args[4]);
    }

    private static int Apply(string targetExe, string newExe, int oldPid, string expectedSha256)
    {
        var log = Path.Combine(AppContext.BaseDirectory, "launcher-update.log");
        var backup = targetExe + ".previous";
        try
        {
            // The single trailing separator stops the prefix tests below from matching a sibling
            // folder with a longer name, for example C:\Game against C:\GameOld\x.
            var baseDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var target = Path.GetFullPath(targetExe);
            var source = Path.GetFullPath(newExe);
            if (!target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ||
                !source.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(target).Equals(AllowedLauncherName, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(source).Equals(AllowedNewName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Updater received an unsafe launcher path.");
            }

            Log(log, "Waiting for old launcher PID " + oldPid + ".");
            // The wait lasts at most 30 seconds; if the old process is still running, the update
            // goes on and ReplaceWithRetry waits for the file to be released.
            WaitForProcess(oldPid, TimeSpan.FromSeconds(30));

            if (!File.Exists(source))
            {
                throw new FileNotFoundException("Downloaded launcher file is missing.", source);
            }

            // HashFile yields uppercase hex, hence the case-insensitive comparison.
            var actualHash = HashFile(source);
            if (!actualHash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("New launcher SHA-256 does not match the manifest.");
            }

            // When the target does not exist no fresh backup is written, so a stale one would
            // otherwise be restored by the catch.
            TryDelete(backup);
            if (File.Exists(target))
            {
                File.Copy(target, backup, true);
            }

            // The file is moved rather than copied, so after success it no longer exists under the
            // new-file name.
            ReplaceWithRetry(source, target, TimeSpan.FromSeconds(20));

            var installedHash = HashFile(target);
            if (!installedHash.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Installed launcher SHA-256 verification failed.");
            }

            var info = new ProcessStartInfo(target)
            {
                WorkingDirectory = baseDir,
                UseShellExecute = false
            };
            var restarted = Process.Start(info);
            if (restarted == null)
            {
                throw new InvalidOperationException("Updated launcher could not be restarted.");
            }

            // The backup is dropped only once the new launcher has started, so every earlier
            // failure can still restore it.
            TryDelete(backup);
            Log(log, "Launcher update completed successfully.");
            return 0;
        }
        catch (Exception ex)
        {
            Log(log, "UPDATE FAILED: " + ex);
            try
            {
                // The restore writes to the raw targetExe argument, not the normalised path; with
                // no backup, nothing is restored.
                if (File.Exists(backup))
                {
                    File.Copy(backup, targetExe, true);
                }
            }
            catch (Exception restoreEx)
            {
                Log(log, "RESTORE FAILED: " + restoreEx);
            }
            return 1;
        }
    }

    /// <summary>
    /// Retries every 250 ms until the timeout (about 80 tries for 20 seconds); only IO and access
    /// errors are retried, and on timeout the last one becomes the inner exception.
    /// </summary>
    private static void ReplaceWithRetry(string source, string target, TimeSpan timeout)
    {
        var watch = Stopwatch.StartNew();
        Exception? last = null;
        while (watch.Elapsed < timeout)
        {
            try
            {
                File.Move(source, target, true);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                last = ex;
                Thread.Sleep(250);
            }
        }

        throw new IOException("Could not replace launcher after waiting for the old process to release it.", last);
    }

    /// <summary>
    /// A PID with no running process makes GetProcessById throw ArgumentException, which is treated
    /// as already exited; WaitForExit's result is ignored.
    /// </summary>
    private static void WaitForProcess(int pid, TimeSpan timeout)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit((int)timeout.TotalMilliseconds);
        }
        catch (ArgumentException)
        {
        }
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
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
        }
    }

    /// <summary>
    /// Any write failure is swallowed, so logging cannot change the exit code.
    /// </summary>
    private static void Log(string path, string message)
    {
        try
        {
            File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
