namespace ZaltaRia;

/// <summary>
/// Polyfill's Environment.ProcessPath answers the runtime (mono-sgen) under Mono; declared in this
/// namespace, this one is found first and answers the launcher's own .exe.
/// </summary>
internal static class ProcessPathExtensions
{
    extension(Environment)
    {
        public static string? ProcessPath => System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }
}
