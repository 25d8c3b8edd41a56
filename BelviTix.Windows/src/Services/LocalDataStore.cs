/*
 * Keeps the user's dictionary, snippets, their sync versions and conflict lists in one snapshot
 * loaded from a JSON file in the configuration directory. Every mutator changes Data and then
 * rewrites the whole file, so the file follows each change immediately.
 */
using System.IO;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using BelviTix.Windows.Models;

namespace BelviTix.Windows.Services;

public sealed class LocalDataStore
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    private readonly string _path;
    public LocalDataSnapshot Data { get; private set; }

    public LocalDataStore(ConfigStore config)
    {
        _path = Path.Combine(config.ConfigDirectory, "local_data.json");
        // Load runs after _path is set, since it may write the file.
        Data = Load();
    }

    public void ReplaceDictionary(int version, IEnumerable<DictionaryEntry> items)
    {
        Data.DictionaryVersion = version;
        // ToList makes a new list, which lets callers pass the current Data.Dictionary back in
        // just to change the version.
        Data.Dictionary = items.ToList();
        Save();
    }

    public void ReplaceSnippets(int version, IEnumerable<SnippetEntry> items)
    {
        Data.SnippetsVersion = version;
        Data.Snippets = items.ToList();
        Save();
    }

    public void SetSnippetConflicts(IEnumerable<SnippetEntry> conflicts)
    {
        Data.SnippetConflicts = conflicts.ToList();
        Save();
    }

    public void ClearSnippetConflicts()
    {
        Data.SnippetConflicts.Clear();
        Save();
    }

    public void SetDictionaryConflicts(IEnumerable<DictionaryEntry> conflicts)
    {
        Data.DictionaryConflicts = conflicts.ToList();
        Save();
    }

    public void ClearDictionaryConflicts()
    {
        Data.DictionaryConflicts.Clear();
        Save();
    }

    private LocalDataSnapshot Load()
    {
        // A missing file is created with an empty snapshot; a file holding JSON null yields an
        // empty snapshot that is not written back.
        if (!File.Exists(_path))
        {
            var fresh = new LocalDataSnapshot();
            SaveInternal(fresh);
            return fresh;
        }

        var json = File.ReadAllText(_path);
        return JsonSerializer.Deserialize<LocalDataSnapshot>(json, JsonOpts) ?? new LocalDataSnapshot();
    }

    private void Save() => SaveInternal(Data);

    private void SaveInternal(LocalDataSnapshot data)
    {
        File.WriteAllText(_path, JsonSerializer.Serialize(data, JsonOpts));
        Data = data;
    }
}
