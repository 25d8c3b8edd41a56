/*
 * A dictionary word and its replacement, written to JSON with snake_case keys and a text update
 * time.
 */
using System.Text.Json.Serialization;

namespace BelviTix.Windows.Models;

public sealed class DictionaryEntry
{
    [JsonPropertyName("word")] public string Word { get; set; } = "";
    [JsonPropertyName("replacement")] public string Replacement { get; set; } = "";
    [JsonPropertyName("updated_at")] public string UpdatedAt { get; set; } = "";
}
