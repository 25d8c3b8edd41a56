/*
 * Runs the app's cloud client, browser sign-in, list sync and cloud dictation against a StubServer
 * that each test starts for itself. Each test saves that server's URL in a fresh ConfigStore and
 * builds a TokenStore and CloudClient on it; SignInAsync must run first wherever a test needs a
 * signed-in app. OtherDeviceAsync acts as a second device of the same account by calling the
 * server directly over HTTP, and RacingProxy times that device's save to fall between the app's
 * GET and PUT. BROWSER, PATH and BELVITIX_MICROPHONE_WAV are pointed at files in the test's Dir to
 * stand in for the browser and the microphone.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BelviTix.Windows.Models;
using BelviTix.Windows.Services;

namespace BelviTix.Tests;

public class CloudTests : TempSettings
{
    private readonly StubServer _server;
    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;
    private readonly CloudClient _cloud;

    /// <summary>
    /// The base URL is saved before the CloudClient is built, so every call in the test goes to
    /// this test's own server.
    /// </summary>
    public CloudTests()
    {
        _server = new StubServer();
        _config = new ConfigStore();
        _config.SaveApiBaseUrl(_server.Url);
        _tokens = new TokenStore();
        _cloud = new CloudClient(_config, _tokens);
    }

    public override void Dispose()
    {
        // The server is stopped before the base cleanup runs.
        _server.Dispose();
        base.Dispose();
    }

    private async Task SignInAsync()
    {
        // LoginAsync only returns the tokens; saving them is what the later authenticated calls in
        // each test rely on.
        var auth = await _cloud.LoginAsync(StubServer.Email, StubServer.Password);
        _tokens.Save(auth.AccessToken, auth.RefreshToken!);
    }

    /// <summary>
    /// Another device of the same account, writing a list straight to the server.
    /// </summary>
    private async Task<string> OtherDeviceAsync(HttpMethod method, string list, string? json = null)
    {
        // Signs in with its own HttpClient, so it gets a separate access token for the same
        // account. EnsureSuccessStatusCode makes any non-2xx answer fail the test.
        using var http = new HttpClient();
        var login = await http.PostAsync(_server.Url + "/auth/login", new StringContent(
            $"{{\"email\":\"{StubServer.Email}\",\"password\":\"{StubServer.Password}\"}}", Encoding.UTF8, "application/json"));
        var token = JsonDocument.Parse(await login.Content.ReadAsStringAsync()).RootElement.GetProperty("access_token").GetString();
        using var request = new HttpRequestMessage(method, $"{_server.Url}/sync/{list}");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (json != null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request);
        return await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync();
    }

    [Fact]
    public async Task EmailSignInSavesTheTokensAndAWrongPasswordIsRefused()
    {
        // A fresh TokenStore is checked, so the assertion covers what another instance sees rather
        // than _tokens alone.
        await Assert.ThrowsAsync<HttpRequestException>(() => _cloud.LoginAsync(StubServer.Email, "wrong"));
        Assert.False(new TokenStore().HasAccessToken);

        await SignInAsync();

        Assert.True(new TokenStore().HasAccessToken);
    }

    [Fact]
    public async Task BrowserSignInEndsOnceThePageApprovesTheDevice()
    {
        var opened = Path.Combine(Dir, "opened.txt");
        // The script writes its first argument, the URL the app opens, to opened.txt.
        File.WriteAllText(Path.Combine(Dir, "browser.sh"), $"echo \"$1\" > \"{opened}\"\n");
        Environment.SetEnvironmentVariable("BROWSER", "sh " + Path.Combine(Dir, "browser.sh"));
        // Commands the app runs are looked up in stubs/bin first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoRoot, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

        // Not awaited yet: the sign-in only completes after the page has approved the device
        // below.
        var login = new DeviceLoginService(_config, _tokens).LoginViaBrowserAsync();
        await Speech.WaitUntil(() => File.Exists(opened) && File.ReadAllText(opened).Contains("device_id="));
        var page = File.ReadAllText(opened).Trim();
        using var browser = new HttpClient();
        // The id is whatever follows "device_id=" in the URL; for ".../verify?device_id=abc" it is
        // "abc". Posting this form does what a person does on the verify page.
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["device_id"] = page.Substring(page.IndexOf("device_id=") + "device_id=".Length),
            ["email"] = StubServer.Email,
            ["password"] = StubServer.Password,
        });
        (await browser.PostAsync(page, form)).EnsureSuccessStatusCode();
        await login;

        Assert.True(new TokenStore().HasAccessToken);
    }

    [Fact]
    public async Task TestCloudTranscribesSpeechOnceSignedIn()
    {
        var wav = File.ReadAllBytes(Speech.Wav(Dir, "hello world"));
        // Before sign-in no request is expected to succeed; the client refuses with this message.
        var signedOut = await Assert.ThrowsAsync<InvalidOperationException>(() => _cloud.TranscribeRestAsync(wav));
        Assert.Equal("Sign in first", signedOut.Message);

        await SignInAsync();

        // The server polishes the raw "hello world" by capitalising the first letter and adding a
        // full stop, giving "Hello world.".
        Assert.Equal("Hello world.", await _cloud.TranscribeRestAsync(wav, DictationContext.BuildJson(new LocalDataStore(_config))));
    }

    [Fact]
    public async Task NewerServerListsReplaceLocalOnesAndClearConflicts()
    {
        await SignInAsync();
        // On the server's empty list at version 0, this PUT makes the server's version 1.
        await OtherDeviceAsync(HttpMethod.Put, "dictionary",
            """{"base_version":0,"items":[{"id":"d1","word":"belvi","replacement":"BelviTix","updated_at":"2026-12-01T00:00:00Z"}]}""");
        var local = new LocalDataStore(_config);
        // The local list is still at version 0 and also holds a stale conflict, so the test can
        // show both being replaced.
        local.ReplaceDictionary(0, new[] { new DictionaryEntry { Word = "old", Replacement = "Old" } });
        local.SetDictionaryConflicts(new[] { new DictionaryEntry { Word = "stale" } });

        var conflicts = await new SyncService(_config, _tokens, local).SyncAllAsync();

        // With the server newer, the sync takes the server's list: no conflicts, version 1, the
        // other device's entry, and the old conflicts gone.
        Assert.Equal((0, 0), conflicts);
        var data = new LocalDataStore(_config).Data;
        Assert.Equal(1, data.DictionaryVersion);
        Assert.Equal("BelviTix", Assert.Single(data.Dictionary).Replacement);
        Assert.Empty(data.DictionaryConflicts);
    }

    [Fact]
    public async Task LocalListsArePushedWhenTheServerIsNotNewer()
    {
        await SignInAsync();
        var local = new LocalDataStore(_config);
        // The server has never stored snippets, so both sides are at version 0 and the sync pushes
        // the local list; that PUT makes the server's version 1.
        local.ReplaceSnippets(0, new[] { new SnippetEntry { Trigger = "sig", Expansion = "Kind regards" } });

        await new SyncService(_config, _tokens, local).SyncAllAsync();

        Assert.Contains("\"expansion\":\"Kind regards\"", await OtherDeviceAsync(HttpMethod.Get, "snippets"));
        Assert.Equal(1, new LocalDataStore(_config).Data.SnippetsVersion);
    }

    [Fact]
    public async Task ConflictsTheServerReportsAreStored()
    {
        await SignInAsync();
        // Server version becomes 1. The first sync below pulls this entry, so the local list
        // starts at version 1.
        await OtherDeviceAsync(HttpMethod.Put, "dictionary",
            """{"base_version":0,"items":[{"id":"dict_win_0","word":"belvi","replacement":"BelviTix","updated_at":"2026-12-01T00:00:00Z"}]}""");
        var local = new LocalDataStore(_config);
        var sync = new SyncService(_config, _tokens, local);
        await sync.SyncAllAsync();
        // The server matches items by "id", so the conflict asserted below requires the app to
        // send this entry as "dict_win_0".
        local.ReplaceDictionary(1, new[] { new DictionaryEntry { Word = "belvi", Replacement = "Belvi Tix", UpdatedAt = "2026-12-02T00:00:00Z" } });

        // The other device saves between this one's GET and PUT.
        using var proxy = new RacingProxy(_server.Url, () => OtherDeviceAsync(HttpMethod.Put, "dictionary",
            """{"base_version":1,"items":[{"id":"dict_win_0","word":"belvi","replacement":"BELVITIX","updated_at":"2026-12-03T00:00:00Z"}]}"""));
        // The app's requests now go through the proxy; the other device's own requests still go to
        // the server directly.
        _config.SaveApiBaseUrl(proxy.Url);
        var (dictionaryConflicts, _) = await sync.SyncAllAsync();

        // The racing save moved the server to version 2. The app's PUT from base 1 finds
        // "dict_win_0" changed since then with different content, so the server keeps its copy and
        // reports it as one conflict.
        Assert.Equal(1, dictionaryConflicts);
        var data = new LocalDataStore(_config).Data;
        Assert.Equal("BELVITIX", Assert.Single(data.DictionaryConflicts).Replacement);
        Assert.Equal("Belvi Tix", Assert.Single(data.Dictionary).Replacement);
        // 1 from the first device, 2 from the racing save and 3 from the app's PUT.
        Assert.Equal(3, data.DictionaryVersion);
    }

    [Fact]
    public async Task CloudDictationStreamsTheMicrophoneAndReturnsTheFinalText()
    {
        await SignInAsync();
        Environment.SetEnvironmentVariable("BELVITIX_MICROPHONE_WAV", Speech.Wav(Dir, "hello world"));
        var dictation = new CloudDictationService(_config, _tokens, new LocalDataStore(_config), _cloud);
        var partials = new List<string>();

        // Partials arrive on another thread, so the list is locked on both sides.
        await dictation.StartRecordingAsync(partial => { lock (partials) partials.Add(partial); });
        // The server sends a partial after each full second of audio, so "world" appears before
        // the stop.
        await Speech.WaitUntil(() => { lock (partials) return partials.Any(p => p.Contains("world")); });

        Assert.Equal("Hello world.", await dictation.StopAndTranscribeAsync());
    }

    [Fact]
    public async Task ACommitTheServerRefusesFallsBackToTheRestUpload()
    {
        await SignInAsync();
        // No audio: no packet reaches the stream, so the server refuses the commit of one.
        var empty = Path.Combine(Dir, "empty.wav");
        File.WriteAllBytes(empty, WavGenerator.PcmToWav(new byte[0], 16000, 1));
        Environment.SetEnvironmentVariable("BELVITIX_MICROPHONE_WAV", empty);
        var dictation = new CloudDictationService(_config, _tokens, new LocalDataStore(_config), _cloud);

        await dictation.StartRecordingAsync(null);

        // After the refused commit the REST upload gets empty audio; an empty raw text is polished
        // to "", so the result is "".
        Assert.Equal("", await dictation.StopAndTranscribeAsync());
    }

    /// <summary>
    /// Forwards the app's requests to the server, and lets another device save just before the
    /// first PUT arrives.
    /// </summary>
    private sealed class RacingProxy : IDisposable
    {
        private readonly HttpListener _listener = new();

        public RacingProxy(string serverUrl, Func<Task> otherDeviceSaves)
        {
            // Url ends in /v1 like the server's, while the prefix takes every path on the port.
            var port = StubServer.FreePort();
            Url = $"http://127.0.0.1:{port}/v1";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            // Only scheme, host and port are kept, because the forwarded PathAndQuery already
            // includes /v1.
            var server = new Uri(serverUrl).GetLeftPart(UriPartial.Authority);
            _ = Task.Run(async () =>
            {
                using var http = new HttpClient();
                // Only the first PUT triggers the other device's save; later requests are
                // forwarded unchanged.
                var raced = false;
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    if (context.Request.HttpMethod == "PUT" && !raced)
                    {
                        raced = true;
                        // Awaited before forwarding, so the other device's save is stored before
                        // the app's PUT reaches the server.
                        await otherDeviceSaves();
                    }
                    using var forward = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), server + context.Request.Url.PathAndQuery);
                    // The app's bearer token is passed through, since the server checks it on
                    // every sync request.
                    forward.Headers.TryAddWithoutValidation("Authorization", context.Request.Headers["Authorization"]);
                    if (context.Request.HasEntityBody)
                    {
                        var sent = new MemoryStream();
                        context.Request.InputStream.CopyTo(sent);
                        // The Content-Type is copied so the server still reads the forwarded body
                        // as JSON.
                        forward.Content = new ByteArrayContent(sent.ToArray()) { Headers = { ContentType = MediaTypeHeaderValue.Parse(context.Request.ContentType) } };
                    }
                    using var answer = await http.SendAsync(forward);
                    var body = await answer.Content.ReadAsByteArrayAsync();
                    // Status, content type and body are copied back to the app as the server sent
                    // them.
                    context.Response.StatusCode = (int)answer.StatusCode;
                    context.Response.ContentType = answer.Content.Headers.ContentType?.ToString();
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        /// <summary>
        /// Closing the listener stops it accepting requests for the loop above.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
