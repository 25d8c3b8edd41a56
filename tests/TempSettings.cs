using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelviTix.Tests;

/// <summary>
/// Gives each test its own settings folder: the app's stores use ApplicationData, which Mono takes
/// from XDG_CONFIG_HOME.
/// </summary>
public abstract class TempSettings : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "belvitix-test-" + Guid.NewGuid().ToString("N"));

    protected TempSettings()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
    }

    public static string RepoRoot => Metadata("RepoRoot");
    public static string Configuration => Metadata("Configuration");

    private static string Metadata(string key) => typeof(TempSettings).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value!;

    public virtual void Dispose() => Directory.Delete(Dir, recursive: true);
}
