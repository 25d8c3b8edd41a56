namespace BelviTix.Windows.Services;

public enum EngineMode
{
    Auto,
    Cloud,
    Local,
}

/// <summary>
/// Unlike EngineMode, there is no Auto, since it always names one concrete engine.
/// </summary>
public enum ResolvedEngine
{
    Cloud,
    Local,
}
