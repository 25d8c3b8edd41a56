/*
 * Keeps one shared UI language and its translated strings, loaded as a JSON key-to-string map from
 * L10n/Resources under the app base directory. Initialize picks a saved or system language,
 * SetLanguage reloads the map and raises Changed, and T looks up keys.
 */
using System.Text.Json;

namespace BelviTix.Windows.L10n;

public sealed class AppLanguageStore
{
    public static AppLanguageStore Shared { get; } = new();

    public AppLanguage Current { get; private set; }
    public event Action? Changed;

    private Dictionary<string, string> _strings = new();

    private AppLanguageStore()
    {
        Current = AppLanguage.En;
        Load(AppLanguage.En);
    }

    public void Initialize(string? savedCode)
    {
        var lang = string.IsNullOrWhiteSpace(savedCode)
            ? AppLanguageExtensions.SystemDefault()
            : AppLanguageExtensions.FromCode(savedCode);
        SetLanguage(lang, persist: false);
    }

    public void SetLanguage(AppLanguage lang, bool persist = true)
    {
        // An unchanged language with strings already loaded skips the reload but still notifies
        // listeners.
        if (lang == Current && _strings.Count > 0) { Changed?.Invoke(); return; }
        Current = lang;
        Load(lang);
        Changed?.Invoke();
    }

    public string T(string key)
        => _strings.TryGetValue(key, out var v) ? v : key;

    public string T(string key, params object[] args)
        => args.Length > 0 ? string.Format(T(key), args) : T(key);

    private void Load(AppLanguage lang)
    {
        var code = lang.ToCode();
        var baseDir = AppContext.BaseDirectory;
        var path = Path.Combine(baseDir, "L10n", "Resources", $"{code}.json");
        // A missing language file falls back to en.json; if neither exists, the map is empty and T
        // echoes keys.
        if (!File.Exists(path))
            path = Path.Combine(baseDir, "L10n", "Resources", "en.json");
        if (File.Exists(path))
        {
            var json = File.ReadAllText(path);
            _strings = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
        }
        else
        {
            _strings = new();
        }
    }
}
