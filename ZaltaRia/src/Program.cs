namespace ZaltaRia;

internal static class Program
{
    /// <summary>
    /// Routes the migration arguments that SelfUpdate sends; any other start opens the window unless
    /// the legacy alias hands off to the canonical launcher.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "--apply-legacy-migration" && int.TryParse(args[2], out var oldPid))
        {
            return SelfUpdate.ApplyLegacyMigration(args[1], oldPid);
        }

        if (args.Length == 4 && args[0] == "--cleanup-legacy-migration" && int.TryParse(args[2], out var updaterPid))
        {
            SelfUpdate.CleanupLegacyMigration(args[1], updaterPid, args[3]);
        }
        else if (SelfUpdate.RedirectLegacyAliasIfNeeded())
        {
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainWindow());
        return 0;
    }
}
