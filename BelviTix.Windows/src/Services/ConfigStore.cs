/*
 * Keeps the app settings in memory as Config and mirrors them to a JSON file. The constructor
 * ensures the folder exists and loads the file, writing defaults when none exists. Each setter
 * changes one field of Config and then writes the full object back, indented.
 */
using System.Text.Json;
using BelviTix.Windows.Models;

namespace BelviTix.Windows.Services;

/// <summary>
/// Settings live in config.json under the roaming AppData BelviTix folder and every Save method
/// rewrites the whole file.
/// </summary>
public sealed class ConfigStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    public string ConfigDirectory { get; }
    public AppConfig Config { get; private set; }

    public ConfigStore()
    {
        ConfigDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BelviTix");
        // CreateDirectory does nothing when the folder exists, and it must run before Load writes
        // the default file.
        Directory.CreateDirectory(ConfigDirectory);
        Config = Load();
    }

    public void Reload()
    {
        // Replaces Config with a new instance read from disk, so code holding the old object does
        // not see the reload.
        Config = Load();
    }

    public void SaveApiBaseUrl(string url)
    {
        Config.ApiBaseUrl = url;
        Persist();
    }

    public void SaveEngineMode(string mode)
    {
        Config.EngineMode = mode;
        Persist();
    }

    public void SaveUiLanguage(string? code)
    {
        // Blank or whitespace input is stored as null, and other input is trimmed; for example, "
        // ru " is saved as "ru".
        Config.UiLanguage = string.IsNullOrWhiteSpace(code) ? null : code.Trim();
        Persist();
    }

    private AppConfig Load()
    {
        var path = Path.Combine(ConfigDirectory, "config.json");
        if (!File.Exists(path))
        {
            var cfg = AppConfig.Default;
            File.WriteAllText(path, JsonSerializer.Serialize(cfg, JsonOpts));
            return cfg;
        }
        // A file containing only JSON null falls back to defaults without rewriting the file.
        // Malformed JSON throws from here, so also from the constructor and Reload.
        return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOpts) ?? AppConfig.Default;
    }

    private void Persist()
    {
        var path = Path.Combine(ConfigDirectory, "config.json");
        File.WriteAllText(path, JsonSerializer.Serialize(Config, JsonOpts));
    }
}
