/*
 * JSON shapes for locally stored dictionary and snippet data. A snapshot holds both lists, a
 * version counter for each, and separate lists of conflicting entries. Snippets pair a trigger
 * with its expansion, and update times are kept as raw strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelviTix.Windows.Models;

public sealed class SnippetEntry
{
    [JsonPropertyName("trigger")] public string Trigger { get; set; } = "";
    [JsonPropertyName("expansion")] public string Expansion { get; set; } = "";
    [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
}

public sealed class LocalDataSnapshot
{
    [JsonPropertyName("dictionary_version")] public int DictionaryVersion { get; set; }
    [JsonPropertyName("snippets_version")] public int SnippetsVersion { get; set; }
    /// <summary>
    /// The lists start empty, so a new snapshot can be filled without first creating them.
    /// </summary>
    [JsonPropertyName("dictionary")] public List<DictionaryEntry> Dictionary { get; set; } = new();
    [JsonPropertyName("snippets")] public List<SnippetEntry> Snippets { get; set; } = new();
    [JsonPropertyName("snippet_conflicts")] public List<SnippetEntry> SnippetConflicts { get; set; } = new();
    [JsonPropertyName("dictionary_conflicts")] public List<DictionaryEntry> DictionaryConflicts { get; set; } = new();
}
