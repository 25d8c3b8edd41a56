/*
 * Checks how the dictation engine is chosen. One test saves a mode through one ConfigStore and
 * builds HybridDictationService on a second ConfigStore. It then expects that service's route. The
 * theories drive EngineRouter.Resolve over combinations of mode, connectivity, sign-in and
 * subscription. Each test gets a fresh settings folder through TempSettings.
 */
using BelviTix.Windows.Services;
using static BelviTix.Windows.Services.EngineRouteResult;

namespace BelviTix.Tests;

public class EngineRoutingTests : TempSettings
{
    [Fact]
    public void ModeSavedFromTheMenuRoutesTheNextDictation()
    {
        var config = new ConfigStore();
        config.SaveEngineMode("local");
        // The service is built on a second ConfigStore, so the route checks what reopened settings
        // give, not the first instance's state.
        var reopened = new ConfigStore();
        var tokens = new TokenStore();
        var dictation = new HybridDictationService(reopened, tokens, new LocalDataStore(reopened), new CloudClient(reopened, tokens));

        Assert.Equal("local", reopened.Config.EngineMode);
        Assert.Equal(new Ok(ResolvedEngine.Local), dictation.ResolveRoute());
    }

    /// <summary>
    /// Cloud mode never falls back. Offline yields Network even when signed out, so connectivity is
    /// judged before sign-in. Only online and signed out gives Auth.
    /// </summary>
    [Theory]
    [InlineData(EngineMode.Cloud, false, true, ErrKind.Network)]
    [InlineData(EngineMode.Cloud, false, false, ErrKind.Network)]
    [InlineData(EngineMode.Cloud, true, false, ErrKind.Auth)]
    public void CloudModeReportsNetworkBeforeSignIn(EngineMode mode, bool online, bool signedIn, ErrKind kind) =>
        Assert.Equal(new Err(kind), EngineRouter.Resolve(mode, online, signedIn));

    /// <summary>
    /// Auto yields Cloud only when online, signed in and the subscription is OK. Losing any one of
    /// the three gives Local. Local mode stays Local with all three false.
    /// </summary>
    [Theory]
    [InlineData(EngineMode.Cloud, true, true, true, ResolvedEngine.Cloud)]
    [InlineData(EngineMode.Auto, true, true, true, ResolvedEngine.Cloud)]
    [InlineData(EngineMode.Auto, false, true, true, ResolvedEngine.Local)]
    [InlineData(EngineMode.Auto, true, false, true, ResolvedEngine.Local)]
    [InlineData(EngineMode.Auto, true, true, false, ResolvedEngine.Local)]
    [InlineData(EngineMode.Local, false, false, false, ResolvedEngine.Local)]
    public void AutoTakesTheCloudOnlyWhenOnlineAndSignedIn(EngineMode mode, bool online, bool signedIn, bool subscriptionOk, ResolvedEngine engine) =>
        Assert.Equal(new Ok(engine), EngineRouter.Resolve(mode, online, signedIn, subscriptionOk));

    /// <summary>
    /// Parsing trims and ignores case. Unknown text and null both fall back to Auto.
    /// </summary>
    [Theory]
    [InlineData(" CLOUD ", EngineMode.Cloud)]
    [InlineData("Local", EngineMode.Local)]
    [InlineData("turbo", EngineMode.Auto)]
    [InlineData(null, EngineMode.Auto)]
    public void ConfigValuesParseLeniently(string? raw, EngineMode mode) =>
        Assert.Equal(mode, EngineModeExtensions.Parse(raw));
}
