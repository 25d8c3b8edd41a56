/*
 * User settings serialized to JSON under the snake_case keys given by the attributes; a key absent
 * from the JSON leaves that property at its initial value.
 */
using System.Text.Json.Serialization;

namespace BelviTix.Windows.Models;

public sealed class AppConfig
{
    [JsonPropertyName("hotkey")]
    public string Hotkey { get; set; } = "fn";
    [JsonPropertyName("engine_mode")]
    public string EngineMode { get; set; } = "auto";
    [JsonPropertyName("api_base_url")]
    public string ApiBaseUrl { get; set; } = "http://localhost:8080/v1";
    [JsonPropertyName("show_recording_hud")]
    public bool ShowRecordingHud { get; set; } = true;
    [JsonPropertyName("paste_method")]
    public string PasteMethod { get; set; } = "clipboard";
    [JsonPropertyName("ui_language")]
    public string? UiLanguage { get; set; }

    /// <summary>
    /// Builds a new instance on each read, so callers never share one.
    /// </summary>
    public static AppConfig Default => new();
}
