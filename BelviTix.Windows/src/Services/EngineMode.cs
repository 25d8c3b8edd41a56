/*
 * Maps the engine-mode setting between its stored lowercase string and the EngineMode enum.
 * Parsing never fails: unknown or null input becomes Auto.
 */
namespace BelviTix.Windows.Services;

public enum EngineMode
{
    Auto,
    Cloud,
    Local,
}

public static class EngineModeExtensions
{
    /// <summary>
    /// Input is trimmed and lowercased first, so " Cloud " parses as Cloud.
    /// </summary>
    public static EngineMode Parse(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "auto" => EngineMode.Auto,
        "cloud" => EngineMode.Cloud,
        "local" => EngineMode.Local,
        _ => EngineMode.Auto,
    };

    /// <summary>
    /// Inverse of Parse for the three defined values. An undefined numeric value is written as
    /// "auto".
    /// </summary>
    public static string ToConfigValue(this EngineMode mode) => mode switch
    {
        EngineMode.Auto => "auto",
        EngineMode.Cloud => "cloud",
        EngineMode.Local => "local",
        _ => "auto",
    };
}
