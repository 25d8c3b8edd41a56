namespace BelviTix.Windows.Services;

/// <summary>
/// Discriminated result of engine routing: either the resolved engine or a
/// failure caused by the network or by authentication.
/// </summary>
public abstract record EngineRouteResult
{
#pragma warning disable SA1649
 public sealed record Ok(ResolvedEngine Engine) : EngineRouteResult;

 public enum ErrKind
 {
 Network,
 Auth
 }

 /// <summary>
 /// Carries only the failure kind, with no message or exception, so callers branch on Kind.
 /// </summary>
 public sealed record Err(ErrKind Kind) : EngineRouteResult;
#pragma warning restore SA1649
}
