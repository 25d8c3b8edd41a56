/*
 * Short helpers that look up localized strings through the shared AppLanguageStore, passing any
 * arguments along.
 */
namespace BelviTix.Windows.L10n;

public static class Loc
{
    public static string T(string key) => AppLanguageStore.Shared.T(key);
    public static string T(string key, params object[] args) => AppLanguageStore.Shared.T(key, args);
}
