/*
 * The two engine choices a caller can resolve to: cloud or local.
 */
namespace BelviTix.Windows.Services;

public enum ResolvedEngine
{
    Cloud,
    Local,
}
