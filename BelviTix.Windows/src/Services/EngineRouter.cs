namespace BelviTix.Windows.Services;

/// <summary>
/// Chooses between the cloud and local engines from the configured mode and the current
/// connectivity, sign-in and subscription state. It returns either an Ok result with the engine or
/// an Err result with the reason.
/// </summary>
public static class EngineRouter
{
    public static EngineRouteResult Resolve(EngineMode mode, bool online, bool authenticated, bool subscriptionOk = true)
    {
        // Local always resolves to Local. Cloud is checked for network before sign-in, so when
        // offline it returns Network even if the user is not signed in, and subscriptionOk is not
        // consulted. Auto never returns an error: for example, online and signed in but with
        // subscriptionOk false gives Local.
        return mode switch
        {
            EngineMode.Local => new EngineRouteResult.Ok(ResolvedEngine.Local),
            EngineMode.Cloud => !online
                ? new EngineRouteResult.Err(EngineRouteResult.ErrKind.Network)
                : !authenticated
                    ? new EngineRouteResult.Err(EngineRouteResult.ErrKind.Auth)
                    : new EngineRouteResult.Ok(ResolvedEngine.Cloud),
            EngineMode.Auto => online && authenticated && subscriptionOk
                ? new EngineRouteResult.Ok(ResolvedEngine.Cloud)
                : new EngineRouteResult.Ok(ResolvedEngine.Local),
            _ => new EngineRouteResult.Ok(ResolvedEngine.Local),
        };
    }
}
