/*
 * Runs one cloud dictation at a time. It streams microphone audio to the server over a WebSocket
 * and returns the polished transcript, using a REST upload of the recorded WAV when the socket
 * gives no result. CloudDictationService creates a recorder and a CloudStreamingSession on start
 * and forwards each PCM chunk to the session. On stop it sends a commit and waits for the
 * session's background receive loop to post a final result or an error. CancelAsync discards both
 * objects. Calls must go StartRecordingAsync, then either StopAndTranscribeAsync or CancelAsync.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BelviTix.Windows.Models;

namespace BelviTix.Windows.Services;

internal sealed class CloudDictationService
{
    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;
    private readonly LocalDataStore _local;
    private readonly CloudClient _rest;
    /// <summary>
    /// Both fields are set by StartRecordingAsync and set back to null by stop or cancel, which is
    /// how the chunk handler and IsRecording see that a session has ended.
    /// </summary>
    private CloudStreamingSession? _stream;
    private StreamingMicrophoneRecorder? _recorder;

    public CloudDictationService(ConfigStore config, TokenStore tokens, LocalDataStore local, CloudClient rest)
    {
        _config = config;
        _tokens = tokens;
        _local = local;
        _rest = rest;
    }

    public bool IsRecording => _recorder?.IsRecording == true;

    /// <summary>
    /// The socket is opened and the start message sent before the microphone starts, so the first
    /// chunk never reaches a session that has not started. onPartial is called from the receive
    /// loop's thread.
    /// </summary>
    public async Task StartRecordingAsync(Action<string>? onPartial, CancellationToken ct = default)
    {
        // A missing access token fails here, before any socket or recorder work is done.
        var token = _tokens.AccessToken ?? throw new InvalidOperationException("Sign in first");
        _stream = new CloudStreamingSession();
        _recorder = new StreamingMicrophoneRecorder();
        try
        {
            await _stream.StartAsync(_config.Config.ApiBaseUrl, token, DictationContext.Build(_local), onPartial, ct);
        }
        catch
        {
            // A failed connect or start send leaves no half-open session behind; the caller still
            // gets the original exception.
            await _stream.DisposeAsync();
            _stream = null;
            throw;
        }

        _recorder.PcmChunkAvailable += async (pcm, position) =>
        {
            // Stop and cancel set _stream to null while the recorder can still raise a last chunk,
            // and this check drops that chunk.
            if (_stream == null)
                return;
            try
            {
                await _stream.AppendAsync(pcm, position, ct);
            }
            catch
            {
                // REST fallback on stop if websocket died.
            }
        };
        _recorder.Start();
    }

    public async Task<string?> StopAndTranscribeAsync(CancellationToken ct = default)
    {
        if (_recorder == null)
            throw new InvalidOperationException("Not recording");

        // The WAV is taken before the streaming commit, so the full recording is still available
        // for the REST path if the commit fails.
        var wav = _recorder.StopToWav();
        var packets = _recorder.PacketCount;
        _recorder.Dispose();
        _recorder = null;

        if (_stream != null)
        {
            try
            {
                // The packet count is raised to at least 1; for example, a recording that produced
                // no chunks still commits with total_packets 1.
                var result = await _stream.CommitAsync(Math.Max(1, packets), ct);
                await _stream.DisposeAsync();
                _stream = null;
                return result.PolishedText;
            }
            catch
            {
                // Any commit failure lands here: a timeout, a server error, or a close or final
                // message that has no text. The session is disposed and control falls through to
                // the REST upload.
                await _stream.DisposeAsync();
                _stream = null;
            }
        }

        // The REST request receives the same terms and device context as the stream, as a JSON
        // string.
        return await _rest.TranscribeRestAsync(wav, DictationContext.BuildJson(_local), ct);
    }

    public async Task CancelAsync()
    {
        // The recorded audio is stopped and thrown away; unlike stop, nothing is transcribed.
        _recorder?.StopToWav();
        _recorder?.Dispose();
        _recorder = null;
        if (_stream != null)
        {
            await _stream.CancelAsync();
            _stream = null;
        }
    }
}

internal sealed class CloudStreamingSession : IAsyncDisposable
{
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _receiveCts;
    private Task? _receiveTask;
    /// <summary>
    /// Guards _final and _error, which the receive loop writes and CommitAsync reads from another
    /// thread.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Single-slot semaphore that serializes every outgoing message: start, append, commit and
    /// cancel.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1, 1);
    private string? _sessionId;
    private TranscribeResult? _final;
    private Exception? _error;

    internal sealed record TranscribeResult(string RawText, string PolishedText);

    public async Task StartAsync(string baseUrl, string token, object context, Action<string>? onPartial, CancellationToken ct = default)
    {
        // An https or http base becomes wss or ws, and a trailing slash is trimmed so that the
        // path is not doubled. The token travels as an escaped query parameter.
        var wsUrl = baseUrl.Replace("https://", "wss://", StringComparison.OrdinalIgnoreCase)
            .Replace("http://", "ws://", StringComparison.OrdinalIgnoreCase)
            .TrimEnd('/') + "/dictation/ws?token=" + Uri.EscapeDataString(token);

        _ws = new ClientWebSocket();
        await _ws.ConnectAsync(new Uri(wsUrl), ct);

        // A fresh GUID names this session in the start and cancel messages.
        _sessionId = Guid.NewGuid().ToString();
        // The context object is round-tripped into a JsonElement so that it is embedded as a
        // nested JSON object in the start message.
        await SendAsync(new Dictionary<string, object?>
        {
            ["type"] = "start",
            ["session_id"] = _sessionId,
            ["language"] = new[] { "ru", "en" },
            ["mode"] = "dictation",
            ["engine"] = "cloud",
            ["context"] = JsonSerializer.Deserialize<JsonElement>(JsonSerializer.Serialize(context)),
        }, ct);

        // Linking the token lets the receive loop stop either on the caller's token or when
        // DisposeAsync cancels this source.
        _receiveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _receiveTask = Task.Run(() => ReceiveLoopAsync(onPartial, _receiveCts.Token), _receiveCts.Token);
    }

    public async Task AppendAsync(byte[] pcm, int position, CancellationToken ct = default)
    {
        if (_ws == null)
            throw new InvalidOperationException("Stream not started");

        // Each chunk is sent as its own base64 packet. The duration assumes 16-bit mono at 16 kHz,
        // which is 32000 bytes per second, so a 3200-byte chunk is described as 0.1 s.
        var b64 = Convert.ToBase64String(pcm);
        await SendAsync(new Dictionary<string, object?>
        {
            ["type"] = "append",
            ["position"] = position,
            ["packets"] = new
            {
                audio_encoding = "pcm_s16le",
                sample_rate = 16000,
                channels = 1,
                byte_encoding = "base64",
                packet_duration_sec = pcm.Length / 32000.0,
                chunks = new[] { b64 },
                volumes = new[] { 0.5 },
            },
        }, ct);
    }

    public async Task<TranscribeResult> CommitAsync(int totalPackets, CancellationToken ct = default)
    {
        if (_ws == null)
            throw new InvalidOperationException("Stream not started");

        await SendAsync(new Dictionary<string, object?>
        {
            ["type"] = "commit",
            ["total_packets"] = totalPackets,
        }, ct);

        // CommitAsync checks the shared result every 500 ms for at most 120 rounds, so it waits
        // about 60 seconds before a TimeoutException. An error stored by the loop is rethrown as
        // is.
        for (var i = 0; i < 120; i++)
        {
            lock (_lock)
            {
                if (_final != null)
                    return _final;
                if (_error != null)
                    throw _error;
            }
            await Task.Delay(500, ct);
        }

        throw new TimeoutException("Transcription timed out");
    }

    public async Task CancelAsync()
    {
        // The cancel message goes out only on an open socket, and its failures are ignored; the
        // session is disposed in every case.
        if (_ws?.State == WebSocketState.Open)
        {
            try
            {
                await SendAsync(new Dictionary<string, object?>
                {
                    ["type"] = "cancel",
                    ["session_id"] = _sessionId,
                }, CancellationToken.None);
            }
            catch { }
        }
        await DisposeAsync();
    }

    private async Task ReceiveLoopAsync(Action<string>? onPartial, CancellationToken ct)
    {
        var buffer = new byte[8192];
        // The loop ends on the first terminal event (close, final, error or exception), each of
        // which stores _final or _error. Cancellation lets OperationCanceledException escape
        // without storing anything.
        while (_ws?.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            try
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                // One logical message can span several frames; they are gathered in the stream
                // until EndOfMessage, using the 8 KB buffer for each read.
                do
                {
                    result = await _ws.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        lock (_lock)
                            _error = new InvalidOperationException("Stream closed without a result");
                        return;
                    }
                    ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var json = Encoding.UTF8.GetString(ms.ToArray());
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Messages with no status field, and auth messages, are skipped without ending the
                // loop.
                if (!root.TryGetProperty("status", out var statusEl))
                    continue;
                var status = statusEl.GetString();

                if (status == "auth") continue;
                if (status == "partial")
                {
                    if (root.TryGetProperty("body", out var body))
                    {
                        // For partial text, preview_text is preferred, then raw_text. Empty or
                        // whitespace previews are not passed to onPartial.
                        var preview = body.TryGetProperty("preview_text", out var pv) ? pv.GetString()
                            : body.TryGetProperty("raw_text", out var rw) ? rw.GetString() : null;
                        if (!string.IsNullOrWhiteSpace(preview))
                            onPartial?.Invoke(preview);
                    }
                    continue;
                }
                if (status == "final")
                {
                    // A final message without polished_text ends the loop with an error, so
                    // CommitAsync fails at once and the REST path is used.
                    if (root.TryGetProperty("body", out var body) && body.TryGetProperty("polished_text", out var polished))
                    {
                        var polishedText = polished.GetString() ?? "";
                        // When raw_text is missing or null, the raw text takes the polished text.
                        var rawText = body.TryGetProperty("raw_text", out var raw) ? raw.GetString() ?? polishedText : polishedText;
                        lock (_lock)
                            _final = new TranscribeResult(rawText, polishedText);
                        return;
                    }
                    lock (_lock)
                        _error = new InvalidOperationException("Final result without text");
                    return;
                }
                if (status == "error")
                {
                    // A missing message field becomes "Unknown error".
                    var message = root.TryGetProperty("message", out var m) ? m.GetString() : "Unknown error";
                    lock (_lock)
                        _error = new InvalidOperationException(message);
                    return;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Other failures, such as a malformed JSON message, end the loop and are stored so
                // that CommitAsync rethrows them.
                lock (_lock)
                    _error = ex;
                return;
            }
        }
    }

    private async Task SendAsync(Dictionary<string, object?> payload, CancellationToken ct)
    {
        var text = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(text);
        // The socket takes one send at a time, and chunks arrive while the previous one is sent.
        await _sending.WaitAsync(ct);
        try
        {
            await _ws!.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            _sending.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The receive loop is cancelled and awaited before the socket is closed and disposed, so
        // no ReceiveAsync is still pending on a disposed socket.
        _receiveCts?.Cancel();
        if (_receiveTask != null)
        {
            try { await _receiveTask; } catch { }
        }
        if (_ws != null)
        {
            if (_ws.State == WebSocketState.Open)
            {
                try { await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None); }
                catch { }
            }
            _ws.Dispose();
            _ws = null;
        }
        _receiveCts?.Dispose();
    }
}
