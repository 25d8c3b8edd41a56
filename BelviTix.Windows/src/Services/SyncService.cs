/*
 * Two-way sync of the dictionary and snippets with the server, each handled the same way: fetch
 * the remote list, take it whole if it is newer or the local list is empty, otherwise push the
 * local list with the remote version as base and store whatever conflicts the server returns.
 * Results land in LocalDataStore, which saves each change to disk, and the returned counts are the
 * conflicts found per list.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using BelviTix.Windows.Models;

namespace BelviTix.Windows.Services;

public sealed class SyncService
{
    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;
    private readonly LocalDataStore _local;
    /// <summary>
    /// One client serves every request for the service's lifetime.
    /// </summary>
    private readonly HttpClient _http = new();

    public SyncService(ConfigStore config, TokenStore tokens, LocalDataStore local)
    {
        _config = config;
        _tokens = tokens;
        _local = local;
    }

    public async Task<(int dictionaryConflicts, int snippetConflicts)> SyncAllAsync(CancellationToken ct = default)
    {
        // Fails before any request when no access token is stored.
        var token = _tokens.AccessToken ?? throw new InvalidOperationException("Sign in first");
        // A configured base ending in a slash would otherwise yield a double slash in each request
        // path.
        var baseUrl = _config.Config.ApiBaseUrl.TrimEnd('/');

        // Runs one after the other; a failed dictionary request throws and snippets are not
        // attempted.
        var dict = await SyncDictionaryAsync(baseUrl, token, ct);
        var snip = await SyncSnippetsAsync(baseUrl, token, ct);
        return (dict, snip);
    }

    public async Task<int> SyncDictionaryAsync(string baseUrl, string token, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/sync/dictionary");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        // A non-success status throws HttpRequestException, leaving local data untouched.
        resp.EnsureSuccessStatusCode();
        var remote = await resp.Content.ReadFromJsonAsync<RemoteDictionary>(ct)
            ?? throw new InvalidOperationException("Invalid dictionary response");

        // Example: local version 3 against remote 5, or any remote version when the local list is
        // empty, takes the remote items and drops stored conflicts; local 5 against remote 5, or
        // local 6 against remote 5, falls through to a push.
        if (remote.Version > _local.Data.DictionaryVersion || _local.Data.Dictionary.Count == 0)
        {
            _local.ReplaceDictionary(remote.Version, remote.Items.Select(i => new DictionaryEntry
            {
                Word = i.Word,
                Replacement = i.Replacement,
                UpdatedAt = i.UpdatedAt,
            }));
            _local.ClearDictionaryConflicts();
            // Nothing was pushed, so there are no conflicts to report.
            return 0;
        }

        if (_local.Data.Dictionary.Count == 0)
            return 0;

        return await PushDictionaryAsync(baseUrl, token, remote.Version, ct);
    }

    public async Task<int> SyncSnippetsAsync(string baseUrl, string token, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/sync/snippets");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var remote = await resp.Content.ReadFromJsonAsync<RemoteSnippets>(ct)
            ?? throw new InvalidOperationException("Invalid snippets response");

        // Same rule as the dictionary, using the snippet version and list.
        if (remote.Version > _local.Data.SnippetsVersion || _local.Data.Snippets.Count == 0)
        {
            _local.ReplaceSnippets(remote.Version, remote.Items.Select(i => new SnippetEntry
            {
                Trigger = i.Trigger,
                Expansion = i.Expansion,
                UpdatedAt = i.UpdatedAt,
            }));
            _local.ClearSnippetConflicts();
            return 0;
        }

        if (_local.Data.Snippets.Count == 0)
            return 0;

        return await PushSnippetsAsync(baseUrl, token, remote.Version, ct);
    }

    private async Task<int> PushDictionaryAsync(string baseUrl, string token, int baseVersion, CancellationToken ct)
    {
        // Ids come from each entry's list position, so the third entry becomes "dict_win_2" and
        // ids follow the current order rather than the entry; entries without a timestamp are
        // stamped with the current UTC time in round-trip ISO 8601 form.
        var items = _local.Data.Dictionary.Select((e, i) => new RemoteDictionaryItem
        {
            Id = $"dict_win_{i}",
            Word = e.Word,
            Replacement = e.Replacement,
            UpdatedAt = string.IsNullOrWhiteSpace(e.UpdatedAt) ? DateTime.UtcNow.ToString("O") : e.UpdatedAt,
        }).ToList();

        using var req = new HttpRequestMessage(HttpMethod.Put, $"{baseUrl}/sync/dictionary");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The body sends the whole local list, not only changed entries, alongside base_version.
        req.Content = JsonContent.Create(new { base_version = baseVersion, items });

        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var parsed = await resp.Content.ReadFromJsonAsync<PutResponse>(ct);
        // A JSON null body leaves the stored version and conflicts as they were and reports no
        // conflicts.
        if (parsed == null)
            return 0;

        // Local entries stay as they are; only the version moves to the one the server returned,
        // and the file is rewritten.
        _local.ReplaceDictionary(parsed.Version, _local.Data.Dictionary);
        // Conflicts are stored as the server sent them, replacing any earlier set; a null or empty
        // list clears the stored conflicts instead.
        if (parsed.Conflicts is { Count: > 0 })
        {
            _local.SetDictionaryConflicts(parsed.Conflicts.Select(c => new DictionaryEntry
            {
                Word = c.Word,
                Replacement = c.Replacement,
                UpdatedAt = c.UpdatedAt,
            }));
            return parsed.Conflicts.Count;
        }

        _local.ClearDictionaryConflicts();
        return 0;
    }

    private async Task<int> PushSnippetsAsync(string baseUrl, string token, int baseVersion, CancellationToken ct)
    {
        // Same shaping as the dictionary push, with "snip_win_" ids.
        var items = _local.Data.Snippets.Select((e, i) => new RemoteSnippetItem
        {
            Id = $"snip_win_{i}",
            Trigger = e.Trigger,
            Expansion = e.Expansion,
            UpdatedAt = string.IsNullOrWhiteSpace(e.UpdatedAt) ? DateTime.UtcNow.ToString("O") : e.UpdatedAt,
        }).ToList();

        using var req = new HttpRequestMessage(HttpMethod.Put, $"{baseUrl}/sync/snippets");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Content = JsonContent.Create(new { base_version = baseVersion, items });

        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var parsed = await resp.Content.ReadFromJsonAsync<SnippetPutResponse>(ct);
        if (parsed == null)
            return 0;

        // As with the dictionary, the version is updated and local snippets are kept.
        _local.ReplaceSnippets(parsed.Version, _local.Data.Snippets);
        if (parsed.Conflicts is { Count: > 0 })
        {
            _local.SetSnippetConflicts(parsed.Conflicts.Select(c => new SnippetEntry
            {
                Trigger = c.Trigger,
                Expansion = c.Expansion,
                UpdatedAt = c.UpdatedAt,
            }));
            return parsed.Conflicts.Count;
        }

        _local.ClearSnippetConflicts();
        return 0;
    }

    /// <summary>
    /// Private shapes of the server's JSON, mapped from snake_case keys; Items defaults to an empty
    /// list, so a response without items reads as empty.
    /// </summary>
    private sealed class RemoteDictionary
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("items")] public List<RemoteDictionaryItem> Items { get; set; } = [];
    }

    private sealed class RemoteDictionaryItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("word")] public string Word { get; set; } = "";
        [JsonPropertyName("replacement")] public string Replacement { get; set; } = "";
        [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
    }

    private sealed class RemoteSnippets
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("items")] public List<RemoteSnippetItem> Items { get; set; } = [];
    }

    private sealed class RemoteSnippetItem
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("trigger")] public string Trigger { get; set; } = "";
        [JsonPropertyName("expansion")] public string Expansion { get; set; } = "";
        [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
    }

    private sealed class PutResponse
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        /// <summary>
        /// Null when the response has no conflicts key.
        /// </summary>
        [JsonPropertyName("conflicts")] public List<RemoteDictionaryItem>? Conflicts { get; set; }
    }

    private sealed class SnippetPutResponse
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        [JsonPropertyName("conflicts")] public List<RemoteSnippetItem>? Conflicts { get; set; }
    }
}
