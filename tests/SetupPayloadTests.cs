/*
 * Loads the built bootstrap assembly from the repo's bin folder for the current configuration. It
 * checks that the embedded BelviTix.AppPayload resource is a zip with BelviTix.exe at its root.
 */
using System.IO.Compression;
using System.Reflection;

namespace BelviTix.Tests;

public class SetupPayloadTests
{
    [Fact]
    public void SetupEmbedsTheTrayApp()
    {
        var setup = Assembly.LoadFile(Path.Combine(TempSettings.RepoRoot, "BelviTix.Bootstrap", "bin", TempSettings.Configuration, "net8.0", "BelviTix.Bootstrap.dll"));
        using var payload = setup.GetManifestResourceStream("BelviTix.AppPayload");
        Assert.NotNull(payload);

        using var zip = new ZipArchive(payload!);
        Assert.Contains(zip.Entries, e => e.FullName == "BelviTix.exe");
    }
}
