// Stand-in for the BelviTix cloud service, serving under /v1 what the tray app calls (CloudClient,
// DeviceLoginService, SyncService, CloudStreamingSession): sign-in by email and password or by a
// device code approved on its own page, transcription over REST and a websocket with recognition
// handed to pocketsphinx (Debian's pocketsphinx and pocketsphinx-en-us), and each account's
// dictionary and snippets, kept in memory. Accounts come from "Accounts" in appsettings.json
// (email: password) and from the command line: --Accounts:someone@example.com=secret.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var app = builder.Build();
app.UseWebSockets();

var accounts = app.Configuration.GetSection("Accounts").GetChildren()
    .ToDictionary(a => a.Key, a => a.Value ?? "", StringComparer.OrdinalIgnoreCase);
var signedIn = new ConcurrentDictionary<string, string>();
var devices = new ConcurrentDictionary<string, Device>();
var lists = new ConcurrentDictionary<string, SyncList>();
const int DeviceSeconds = 600;

bool Valid(string? email, string? password) =>
    email != null && accounts.TryGetValue(email, out var expected) && expected == password;

Dictionary<string, object> Tokens(string email)
{
    var access = Guid.NewGuid().ToString("N");
    signedIn[access] = email;
    return new() { ["access_token"] = access, ["refresh_token"] = Guid.NewGuid().ToString("N") };
}

string? Account(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && signedIn.TryGetValue(header["Bearer ".Length..], out var email) ? email : null;
}

var v1 = app.MapGroup("/v1");

v1.MapPost("/auth/login", async (HttpRequest request) =>
{
    var body = await request.ReadFromJsonAsync<JsonObject>();
    var email = (string?)body?["email"];
    return Valid(email, (string?)body?["password"]) ? Results.Ok(Tokens(email!)) : Results.Unauthorized();
});

v1.MapPost("/auth/device/start", (HttpRequest request) =>
{
    var id = Guid.NewGuid().ToString("N");
    devices[id] = new Device { Expires = DateTime.UtcNow.AddSeconds(DeviceSeconds) };
    var page = $"{request.Scheme}://{request.Host}/v1/auth/device/verify?device_id={id}";
    return Results.Ok(new { device_id = id, verification_url = page, expires_in = DeviceSeconds, interval = 2 });
});

v1.MapPost("/auth/device/poll", async (HttpRequest request) =>
{
    var id = (string?)(await request.ReadFromJsonAsync<JsonObject>())?["device_id"] ?? "";
    if (!devices.TryGetValue(id, out var device) || device.Expires < DateTime.UtcNow)
        return Results.StatusCode(410);
    if (device.Email == null)
        return Results.StatusCode(202);
    devices.TryRemove(id, out _);
    var approved = Tokens(device.Email);
    approved["status"] = "approved";
    return Results.Ok(approved);
});

// The page a person opens from the app: email and password approve the device that asked.
v1.MapGet("/auth/device/verify", (string device_id) => VerifyPage(device_id, "", 200));

v1.MapPost("/auth/device/verify", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var id = form["device_id"].ToString();
    if (!devices.TryGetValue(id, out var device) || device.Expires < DateTime.UtcNow)
        return Results.Content("<p>This sign-in request has expired. Start again from BelviTix.</p>", "text/html", statusCode: 410);
    if (!Valid(form["email"], form["password"]))
        return VerifyPage(id, "Wrong email or password.", 401);
    device.Email = form["email"];
    return Results.Content("<p>Signed in. You can return to BelviTix.</p>", "text/html");
});

v1.MapPost("/dictation/transcribe", async (HttpRequest request) =>
{
    if (Account(request) == null)
        return Results.Unauthorized();
    var audio = (await request.ReadFormAsync()).Files["audio"];
    if (audio == null)
        return Results.BadRequest(new { message = "audio missing" });
    using var wav = new MemoryStream();
    await audio.CopyToAsync(wav);
    return Results.Ok(await Recognizer.TranscribeAsync(wav.ToArray()));
});

v1.Map("/dictation/ws", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
        context.Response.StatusCode = 400;
    else if (!signedIn.ContainsKey(context.Request.Query["token"].ToString()))
        context.Response.StatusCode = 401;
    else
        await new DictationStream(await context.WebSockets.AcceptWebSocketAsync()).RunAsync();
});

foreach (var name in new[] { "dictionary", "snippets" })
{
    SyncList List(string account) => lists.GetOrAdd(account + "/" + name, _ => new SyncList());

    v1.MapGet("/sync/" + name, (HttpRequest request) =>
        Account(request) is { } account ? Results.Ok(List(account).Get()) : Results.Unauthorized());

    v1.MapPut("/sync/" + name, async (HttpRequest request) =>
    {
        if (Account(request) is not { } account)
            return Results.Unauthorized();
        var body = await request.ReadFromJsonAsync<JsonObject>();
        var items = body?["items"]?.AsArray().Select(i => i!.AsObject()).ToList() ?? [];
        return Results.Ok(List(account).Put((int?)body?["base_version"] ?? 0, items));
    });
}

app.Run();

static IResult VerifyPage(string deviceId, string error, int status) => Results.Content($"""
    <!doctype html>
    <title>BelviTix sign-in</title>
    <h1>Sign in to BelviTix</h1>
    <p>{WebUtility.HtmlEncode(error)}</p>
    <form method="post">
      <input type="hidden" name="device_id" value="{WebUtility.HtmlEncode(deviceId)}">
      <p><label>Email <input name="email"></label></p>
      <p><label>Password <input name="password" type="password"></label></p>
      <p><button>Sign in</button></p>
    </form>
    """, "text/html", statusCode: status);

sealed class Device
{
    public DateTime Expires { get; init; }
    public string? Email { get; set; }
}

static class Recognizer
{
    /// <summary>
    /// pocketsphinx_continuous reads a WAV or raw 16 kHz pcm_s16le file and prints one line per
    /// utterance.
    /// </summary>
    public static async Task<string> RecognizeAsync(byte[] audio)
    {
        var file = Path.GetTempFileName();
        try
        {
            await File.WriteAllBytesAsync(file, audio);
            var start = new ProcessStartInfo("pocketsphinx_continuous") { RedirectStandardOutput = true };
            foreach (var arg in new[] { "-infile", file, "-logfn", "/dev/null" })
                start.ArgumentList.Add(arg);
            using var process = Process.Start(start)!;
            var output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            if (process.ExitCode != 0)
                throw new InvalidOperationException("The recognizer could not read the audio");
            return string.Join(" ", output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// The polished text is the same words with a capital first letter and a closing full stop.
    /// </summary>
    public static async Task<object> TranscribeAsync(byte[] audio)
    {
        var raw = await RecognizeAsync(audio);
        var polished = raw.Length == 0 ? "" : char.ToUpperInvariant(raw[0]) + raw[1..] + ".";
        return new { raw_text = raw, polished_text = polished };
    }
}

/// <summary>
/// One websocket dictation: start, append (base64 pcm_s16le 16 kHz chunks), commit or cancel.
/// After each second of audio the words heard so far go back as a partial result.
/// </summary>
sealed class DictationStream(WebSocket socket)
{
    private const int BytesPerSecond = 32000;
    private readonly MemoryStream _audio = new();
    private readonly SemaphoreSlim _sending = new(1, 1);
    private int _packets;
    private Task _partial = Task.CompletedTask;

    public async Task RunAsync()
    {
        while (await ReceiveAsync() is { } message)
        {
            try
            {
                using var json = JsonDocument.Parse(message);
                var root = json.RootElement;
                switch (root.GetProperty("type").GetString())
                {
                    case "start":
                        _audio.SetLength(0);
                        _packets = 0;
                        break;
                    case "append":
                        Append(root.GetProperty("packets").GetProperty("chunks"));
                        break;
                    case "commit":
                        await CommitAsync(root.GetProperty("total_packets").GetInt32());
                        break;
                    case "cancel":
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "cancelled", CancellationToken.None);
                        return;
                    default:
                        throw new InvalidOperationException("Unknown message type");
                }
            }
            catch (Exception ex)
            {
                await SendAsync(new { status = "error", message = ex.Message });
            }
        }
    }

    private void Append(JsonElement chunks)
    {
        var before = _audio.Length;
        foreach (var chunk in chunks.EnumerateArray())
        {
            var pcm = Convert.FromBase64String(chunk.GetString() ?? "");
            _audio.Write(pcm);
            _packets++;
        }
        // One recognition at a time: a second that ends while one runs gets no partial of its own.
        if (_audio.Length / BytesPerSecond > before / BytesPerSecond && _partial.IsCompleted)
        {
            var heard = _audio.ToArray();
            _partial = Task.Run(async () =>
            {
                var text = await Recognizer.RecognizeAsync(heard);
                await SendAsync(new { status = "partial", body = new { preview_text = text } });
            });
        }
    }

    private async Task CommitAsync(int totalPackets)
    {
        if (totalPackets > _packets)
            throw new InvalidOperationException($"Expected {totalPackets} packets, received {_packets}");
        await SendAsync(new { status = "final", body = await Recognizer.TranscribeAsync(_audio.ToArray()) });
    }

    private async Task<string?> ReceiveAsync()
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                return null;
            }
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    private async Task SendAsync(object payload)
    {
        await _sending.WaitAsync();
        try
        {
            if (socket.State == WebSocketState.Open)
                await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            _sending.Release();
        }
    }
}

/// <summary>
/// One account's dictionary or snippets: items keyed by "id", with the version that last changed
/// each.
/// </summary>
sealed class SyncList
{
    private int _version;
    private List<JsonObject> _items = [];
    private readonly Dictionary<string, int> _changedIn = [];

    private static string Id(JsonObject item) => (string?)item["id"] ?? "";

    public object Get()
    {
        lock (this)
            return new { version = _version, items = _items.Select(i => i.DeepClone()).ToList() };
    }

    /// <summary>
    /// From the current version the list is replaced. From an older one, items the server changed
    /// since then keep the server's copy and come back as conflicts.
    /// </summary>
    public object Put(int baseVersion, List<JsonObject> items)
    {
        lock (this)
        {
            var current = _items.ToDictionary(Id);
            var conflicts = new List<JsonObject>();
            var merged = items.Select(i => (JsonObject)i.DeepClone()).ToList();
            if (baseVersion < _version)
            {
                bool ChangedSince(string id) => _changedIn.GetValueOrDefault(id) > baseVersion;
                for (var i = 0; i < merged.Count; i++)
                {
                    if (current.TryGetValue(Id(merged[i]), out var server) && ChangedSince(Id(server)) && !JsonNode.DeepEquals(server, merged[i]))
                    {
                        conflicts.Add(server);
                        merged[i] = server;
                    }
                }
                var sent = merged.Select(Id).ToHashSet();
                merged.AddRange(_items.Where(s => ChangedSince(Id(s)) && !sent.Contains(Id(s))));
            }

            _version++;
            foreach (var item in merged)
            {
                if (!current.TryGetValue(Id(item), out var old) || !JsonNode.DeepEquals(old, item))
                    _changedIn[Id(item)] = _version;
            }
            _items = merged;
            return new { version = _version, conflicts = conflicts.Select(c => c.DeepClone()).ToList() };
        }
    }
}
