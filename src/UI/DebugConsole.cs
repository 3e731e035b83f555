namespace StarmadeRemake.UI;

/// <summary>
/// Diagnostic messages of the renderers, written to the standard console.
/// </summary>
public static class DebugConsole
{
    public static void WriteLine(string message)
    {
        Console.WriteLine(message);
    }

    /// <summary>
    /// Verbose detail, marked so it can be told apart from errors and warnings.
    /// </summary>
    public static void Debug(string message)
    {
        Console.WriteLine($"[Debug] {message}");
    }
}
