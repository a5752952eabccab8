namespace LlamaApp.Common;

/// <summary>
/// The app's log: each call writes one line, led by its level, to standard error.
/// </summary>
public static class Log
{
    /// <summary>Detail that only matters when tracing a problem.</summary>
    public static void Debug(string message) => Write("DEBUG", message);

    /// <summary>Something went wrong but the work goes on.</summary>
    public static void Warn(string message) => Write("WARN", message);

    /// <summary>A warning with the exception that caused it, on the same line.</summary>
    public static void Warn(Exception ex, string message) => Write("WARN", $"{message}: {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message) => Console.Error.WriteLine($"{level} {message}");
}
