/*
 * Signs the user in with a device-code flow. The flow asks the server for a device id and
 * verification page, opens that page in the system browser, and polls until the server approves
 * the login, the login expires or the time runs out. On approval the returned access and refresh
 * tokens are handed to TokenStore.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace BelviTix.Windows.Services;

public sealed class DeviceLoginService
{
    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;
    /// <summary>
    /// The two-minute timeout applies to each start or poll request, not to the whole login.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(2) };

    private sealed class DeviceStartResponse
    {
        [JsonPropertyName("device_id")] public string DeviceId { get; set; } = "";
        [JsonPropertyName("verification_url")] public string VerificationUrl { get; set; } = "";
        [JsonPropertyName("expires_in")] public int ExpiresIn { get; set; }
        [JsonPropertyName("interval")] public int Interval { get; set; }
    }

    private sealed class DevicePollResponse
    {
        [JsonPropertyName("status")] public string Status { get; set; } = "";
        [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    }

    public DeviceLoginService(ConfigStore config, TokenStore tokens)
    {
        _config = config;
        _tokens = tokens;
    }

    public async Task LoginViaBrowserAsync(CancellationToken ct = default)
    {
        var baseUrl = _config.Config.ApiBaseUrl.TrimEnd('/');
        using var start = await _http.PostAsJsonAsync(baseUrl + "/auth/device/start", new { platform = "windows" }, ct);
        if (start == null)
            throw new InvalidOperationException("Device start failed");
        start.EnsureSuccessStatusCode();
        var startBody = await start.Content.ReadFromJsonAsync<DeviceStartResponse>(cancellationToken: ct)
            ?? throw new InvalidOperationException("Empty device start response");

        // Mono cannot shell-execute a web address; off Windows it goes to xdg-open, the desktop's
        // way to open one.
        Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT
            ? new ProcessStartInfo(startBody.VerificationUrl) { UseShellExecute = true }
            : new ProcessStartInfo("xdg-open", startBody.VerificationUrl));

        // The deadline comes from expires_in, counted from when the start response is read. With
        // expires_in 0 the loop never runs and the call reports a timeout.
        var deadline = DateTime.UtcNow.AddSeconds(startBody.ExpiresIn);
        // An interval of 0 or less is raised to 1 second. The wait happens before each poll, the
        // first one included.
        var interval = Math.Max(1, startBody.Interval);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(TimeSpan.FromSeconds(interval), ct);
            using var poll = await _http.PostAsJsonAsync(baseUrl + "/auth/device/poll", new { device_id = startBody.DeviceId }, ct);
            // 202 Accepted means the user has not finished yet. 410 Gone ends the login, and any
            // other non-success status throws from EnsureSuccessStatusCode.
            if (poll.StatusCode == System.Net.HttpStatusCode.Accepted)
                continue;
            if (poll.StatusCode == System.Net.HttpStatusCode.Gone)
                throw new InvalidOperationException("Device login expired");
            poll.EnsureSuccessStatusCode();
            var body = await poll.Content.ReadFromJsonAsync<DevicePollResponse>(cancellationToken: ct)
                ?? throw new InvalidOperationException("Empty poll response");
            // A success response with a status other than "approved" is treated like pending and
            // polling continues.
            if (body.Status != "approved")
                continue;
            _tokens.Save(body.AccessToken, body.RefreshToken);
            return;
        }

        throw new InvalidOperationException("Device login timed out");
    }
}
