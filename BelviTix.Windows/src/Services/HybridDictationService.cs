/*
 * Sends each dictation to either a local speech session or the cloud service, picked at start from
 * the configured engine mode, network state and whether an access token is stored. _active records
 * that pick so the stop call goes to the same engine; stop and cancel reset it to null.
 */
using BelviTix.Windows.L10n;
using BelviTix.Windows.Models;

namespace BelviTix.Windows.Services;

internal sealed class HybridDictationService
{
    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;
    private readonly CloudDictationService _cloud;
    private LocalSpeechSession? _local;
    private ResolvedEngine? _active;

    public HybridDictationService(ConfigStore config, TokenStore tokens, LocalDataStore local, CloudClient rest)
    {
        _config = config;
        _tokens = tokens;
        _cloud = new CloudDictationService(config, tokens, local, rest);
    }

    /// <summary>
    /// True while either engine is capturing, whichever one was picked.
    /// </summary>
    public bool IsRecording => _cloud.IsRecording || (_local?.IsListening ?? false);
    public string ActiveEngineLabel => _active switch
    {
        ResolvedEngine.Cloud => Loc.T("engine.cloud"),
        ResolvedEngine.Local => Loc.T("engine.local"),
        _ => "",
    };

    public EngineRouteResult ResolveRoute() => EngineRouter.Resolve(
        EngineModeExtensions.Parse(_config.Config.EngineMode),
        NetworkMonitor.IsOnline,
        _tokens.HasAccessToken,
        true);

    public async Task StartRecordingAsync(Action<string>? onPartial, CancellationToken ct = default)
    {
        var route = ResolveRoute();
        // An error kind other than Network or Auth falls back to the network message.
        if (route is EngineRouteResult.Err e)
            throw new InvalidOperationException(e.Kind switch
            {
                EngineRouteResult.ErrKind.Network => Loc.T("error.networkRequired"),
                EngineRouteResult.ErrKind.Auth => Loc.T("error.authRequired"),
                _ => Loc.T("error.networkRequired"),
            });

        if (route is EngineRouteResult.Ok { Engine: ResolvedEngine.Local })
        {
            _active = ResolvedEngine.Local;
            // A fresh session is built for each recording and disposed on stop or cancel.
            _local = new LocalSpeechSession();
            _local.Start(onPartial);
            return;
        }

        _active = ResolvedEngine.Cloud;
        await _cloud.StartRecordingAsync(onPartial, ct);
    }

    public async Task<string> StopAndTranscribeAsync(CancellationToken ct = default)
    {
        // Session state is cleared before the empty check, so an empty result still leaves the
        // service ready for the next start.
        if (_active == ResolvedEngine.Local && _local != null)
        {
            var polished = _local.Stop();
            _local.Dispose();
            _local = null;
            _active = null;
            if (string.IsNullOrWhiteSpace(polished))
                throw new InvalidOperationException("No speech detected");
            return polished;
        }

        try
        {
            return await _cloud.StopAndTranscribeAsync(ct);
        }
        finally
        {
            // Runs even when the cloud call throws, so a failed transcription does not leave the
            // route set.
            _active = null;
        }
    }

    public async Task CancelAsync()
    {
        // Both engines are stopped regardless of which one is active.
        _local?.Cancel();
        _local?.Dispose();
        _local = null;
        _active = null;
        await _cloud.CancelAsync();
    }
}
