/*
 * Talks to the remote HTTP API in two ways: it exchanges an email and password for tokens, and it
 * uploads a WAV recording for transcription and returns the polished text. Each call rebuilds its
 * URL from the configured base address, so a changed API URL takes effect on the next request
 * without recreating the client. Transcription reads the access token from the token store at call
 * time and fails before sending anything if there is none. Non-success status codes throw from
 * EnsureSuccessStatusCode.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BelviTix.Windows.Services;

public sealed class CloudClient
{
    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;
    /// <summary>
    /// One HttpClient lives as long as this object, and the two-minute timeout covers each whole
    /// request, both the upload and the server's response.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };

    public CloudClient(ConfigStore config, TokenStore tokens)
    {
        _config = config;
        _tokens = tokens;
    }

    public async Task<AuthResponse> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        var url = BaseUrl() + "/auth/login";
        using var resp = await _http.PostAsJsonAsync(url, new { email, password }, ct);
        resp.EnsureSuccessStatusCode();
        // A JSON body of null deserializes to null and is turned into an exception, so callers
        // never receive a null response.
        return await resp.Content.ReadFromJsonAsync<AuthResponse>(cancellationToken: ct)
               ?? throw new InvalidOperationException("Empty auth response");
    }

    public async Task<string> TranscribeRestAsync(byte[] wavBytes, string? contextJson = null, CancellationToken ct = default)
    {
        var token = _tokens.AccessToken ?? throw new InvalidOperationException("Sign in first");
        var url = BaseUrl() + "/dictation/transcribe";

        using var content = new MultipartFormDataContent();
        // The context part defaults to an empty JSON object, so the field is sent even when no
        // context is given.
        content.Add(new StringContent(contextJson ?? "{}"), "context");
        content.Add(new StringContent("en"), "language");
        var audio = new ByteArrayContent(wavBytes);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        // The file name gives the part a filename in its Content-Disposition header, so it is sent
        // as a file upload.
        content.Add(audio, "audio", "audio.wav");

        using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var result = await resp.Content.ReadFromJsonAsync<TranscribeResponse>(cancellationToken: ct);
        // A missing or null polished_text field is an error, but an empty string is returned as
        // is.
        return result?.PolishedText ?? throw new InvalidOperationException("Bad transcribe response");
    }

    /// <summary>
    /// Trailing slashes are stripped so that joining with paths that start with '/' gives a single
    /// slash; for example, a base ending in '/' plus '/auth/login' yields one separator.
    /// </summary>
    private string BaseUrl() => _config.Config.ApiBaseUrl.TrimEnd('/');

    /// <summary>
    /// Maps the login response's snake_case fields. A missing access_token leaves an empty string
    /// rather than null.
    /// </summary>
    public sealed class AuthResponse
    {
        [JsonPropertyName("access_token")]
        public string AccessToken { get; set; } = "";

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; set; }
    }

    private sealed class TranscribeResponse
    {
        [JsonPropertyName("polished_text")]
        public string? PolishedText { get; set; }
    }
}
