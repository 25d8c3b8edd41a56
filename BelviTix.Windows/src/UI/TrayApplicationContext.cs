/*
 * Runs the app as a notification-area icon with no main window. Its context menu and double-click
 * drive dictation, engine mode, language, sign-in, sync and settings, and balloon tips report each
 * result. The constructor wires the shared config, token, cloud, local-data and sync objects into
 * the device-login, dictation and hotkey services. It also starts a five-minute background sync
 * and builds the menu from localized strings. The hotkey and the Dictate item both call OnHotkey,
 * which either starts a recording or stops it, transcribes it and copies the text to the
 * clipboard. UpdateStatus restores the tooltip showing sign-in state, engine mode and API URL
 * after each state change.
 */
using System.Diagnostics;
using System.Windows.Forms;
using BelviTix.Windows.L10n;
using BelviTix.Windows.Services;

namespace BelviTix.Windows.UI;

internal sealed class TrayApplicationContext : ApplicationContext
{
    private readonly NotifyIcon _tray;
    private readonly ConfigStore _config;
    private readonly TokenStore _tokens;
    private readonly CloudClient _cloud;
    private readonly LocalDataStore _local;
    private readonly SyncService _sync;
    private readonly DeviceLoginService _deviceLogin;
    private readonly HybridDictationService _dictation;
    private readonly HotkeyManager _hotkey;
    private readonly System.Windows.Forms.Timer _syncTimer;
    /// <summary>
    /// Set from each partial result during recording and cleared when a recording starts.
    /// </summary>
    private string _lastPartial = "";

    public TrayApplicationContext(
        ConfigStore config,
        TokenStore tokens,
        CloudClient cloud,
        LocalDataStore local,
        SyncService sync)
    {
        _config = config;
        _tokens = tokens;
        _cloud = cloud;
        _local = local;
        _sync = sync;
        _deviceLogin = new DeviceLoginService(config, tokens);
        _dictation = new HybridDictationService(config, tokens, local, cloud);
        _hotkey = new HotkeyManager();
        _hotkey.HotkeyPressed += OnHotkey;

        AppLanguageStore.Shared.Changed += OnLanguageChanged;

        // 5 * 60 * 1000 ms is 300,000 ms, or five minutes. The WinForms timer ticks on the UI
        // thread, so sync and any tray updates run there.
        _syncTimer = new System.Windows.Forms.Timer { Interval = 5 * 60 * 1000 };
        // The task is discarded; SyncNowAsync catches its own errors, and showTip false keeps
        // background runs silent.
        _syncTimer.Tick += (_, _) => _ = SyncNowAsync(false);
        _syncTimer.Start();

        _tray = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = Loc.T("status.trayReady"),
            Visible = true,
        };
        _tray.ContextMenuStrip = BuildMenu();
        // Double-clicking the icon starts browser sign-in.
        _tray.DoubleClick += (_, _) => SignInWithBrowser();
        // Replaces the ready text set just above with the signed-in or signed-out status.
        UpdateStatus();
    }

    private void OnLanguageChanged()
    {
        // The whole menu is rebuilt instead of relabeled because every item text comes from Loc.T
        // when it is created. The old one is still raising the click that got here, so it is
        // disposed once that click is done.
        var old = _tray.ContextMenuStrip;
        _tray.ContextMenuStrip = BuildMenu();
        SynchronizationContext.Current?.Post(_ => old?.Dispose(), null);
        UpdateStatus();
    }

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        // Shares the hotkey's toggle, so this one item both starts and stops a recording.
        menu.Items.Add(Loc.T("menu.dictate"), null, (_, _) => OnHotkey());
        menu.Items.Add("-");

        var engine = new ToolStripMenuItem(Loc.T("menu.engineMode"));
        // These codes are saved to config unchanged and must match the strings that SetEngineMode
        // and UpdateStatus switch on.
        foreach (var mode in new[] { "auto", "cloud", "local" })
        {
            var item = new ToolStripMenuItem(
                mode switch
                {
                    "auto" => Loc.T("engine.auto"),
                    "cloud" => Loc.T("engine.cloud"),
                    "local" => Loc.T("engine.local"),
                    _ => mode,
                })
            {
                CheckOnClick = false,
            };
            // Each loop iteration captures its own foreach variable, so each item sets its own
            // mode.
            item.Click += (_, _) => SetEngineMode(mode);
            engine.DropDownItems.Add(item);
        }
        menu.Items.Add(engine);

        var language = new ToolStripMenuItem(Loc.T("menu.language"));
        // Each Supported entry is a three-part tuple; only the language value and its display
        // label are used here.
        foreach (var (lang, _, label) in AppLanguageExtensions.Supported)
        {
            var item = new ToolStripMenuItem(label) { CheckOnClick = false };
            item.Click += (_, _) => SetLanguage(lang);
            language.DropDownItems.Add(item);
        }
        menu.Items.Add(language);
        menu.Items.Add("-");
        menu.Items.Add(Loc.T("menu.signInBrowser"), null, (_, _) => SignInWithBrowser());
        menu.Items.Add(Loc.T("menu.signInEmail"), null, (_, _) => ShowLogin());
        menu.Items.Add(Loc.T("menu.testCloud"), null, (_, _) => TestCloud());
        // The menu handler drops the returned task; showTip true reports the result, the error or
        // the sign-in warning.
        menu.Items.Add(Loc.T("menu.syncDictSnippets"), null, (_, _) => SyncNowAsync(true));
        menu.Items.Add(Loc.T("menu.syncHubUrl"), null, (_, _) => SyncHubApiUrl());
        menu.Items.Add("-");
        menu.Items.Add(Loc.T("menu.openConfigFolder"), null, (_, _) => OpenConfigFolder());
        menu.Items.Add(Loc.T("menu.quit"), null, (_, _) => ExitThread());
        return menu;
    }

    private void SetLanguage(AppLanguage lang)
    {
        // The language code is written to config here, and the shared store is told not to persist
        // it.
        _config.SaveUiLanguage(lang.ToCode());
        AppLanguageStore.Shared.SetLanguage(lang, persist: false);
    }

    private void SetEngineMode(string mode)
    {
        // UpdateStatus reads the mode back from config, so it runs after the save.
        _config.SaveEngineMode(mode);
        UpdateStatus();
        var modeLabel = mode switch
        {
            "auto" => Loc.T("engine.auto"),
            "cloud" => Loc.T("engine.cloud"),
            "local" => Loc.T("engine.local"),
            _ => mode,
        };
        _tray.ShowBalloonTip(2000, Loc.T("app.name"), Loc.T("notify.engineMode", modeLabel), ToolTipIcon.Info);
    }

    /// <summary>
    /// Unrecognised error kinds fall back to the network message, so every route error shows some
    /// text.
    /// </summary>
    private static string RouteErrorMessage(EngineRouteResult.Err err) =>
        err.Kind switch
        {
            EngineRouteResult.ErrKind.Network => Loc.T("error.networkRequired"),
            EngineRouteResult.ErrKind.Auth => Loc.T("error.authRequired"),
            _ => Loc.T("error.networkRequired"),
        };

    /// <summary>
    /// An async void event target: the awaits in both branches sit inside try blocks, so their
    /// failures become error balloons instead of reaching the message loop.
    /// </summary>
    private async void OnHotkey()
    {
        if (!_dictation.IsRecording)
        {
            // The route is checked first, so a missing network or sign-in is reported without
            // starting a recording.
            if (_dictation.ResolveRoute() is EngineRouteResult.Err routeError)
            {
                _tray.ShowBalloonTip(5000, Loc.T("app.name"), RouteErrorMessage(routeError), ToolTipIcon.Warning);
                return;
            }

            try
            {
                _lastPartial = "";
                await _dictation.StartRecordingAsync(partial =>
                {
                    _lastPartial = partial;
                    // The tooltip shows the live partial text, cut to 60 characters plus an
                    // ellipsis to stay within the tooltip length limit. For example, a
                    // 75-character partial shows its first 60 characters and then '…'.
                    _tray.Text = partial.Length > 60 ? partial[..60] + "…" : partial;
                });
                // An empty engine label falls back to the generic recording text.
                var hint = _dictation.ActiveEngineLabel;
                _tray.ShowBalloonTip(
                    2000,
                    Loc.T("app.name"),
                    string.IsNullOrEmpty(hint) ? Loc.T("notify.recordingFinish") : Loc.T("notify.recordingEngineFinish", hint),
                    ToolTipIcon.Info);
            }
            catch (Exception ex)
            {
                _tray.ShowBalloonTip(5000, Loc.T("app.name"), ex.Message, ToolTipIcon.Error);
                // Restores the status tooltip, which partial callbacks may have overwritten.
                UpdateStatus();
            }
            // Starting is finished here; the stop branch below runs on the next press, while a
            // recording is in progress.
            return;
        }

        try
        {
            _tray.Text = Loc.T("notify.trayTranscribing");
            var text = await _dictation.StopAndTranscribeAsync();
            // The await resumes on the UI thread, which Main marks STA as the clipboard requires.
            // SetText throws on an empty string, which then shows as an error balloon.
            Clipboard.SetText(text);
            _tray.ShowBalloonTip(8000, Loc.T("app.name"), text, ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            _tray.ShowBalloonTip(5000, Loc.T("app.name"), ex.Message, ToolTipIcon.Error);
        }
        finally
        {
            // Runs after success or failure, replacing the transcribing text with the status line.
            UpdateStatus();
        }
    }

    private async void SignInWithBrowser()
    {
        try
        {
            await _deviceLogin.LoginViaBrowserAsync();
            // A silent sync follows sign-in, and the signed-in tip appears whatever the sync
            // outcome, because SyncNowAsync swallows errors when showTip is false.
            await SyncNowAsync(false);
            _tray.ShowBalloonTip(4000, Loc.T("app.name"), Loc.T("notify.signedInHub"), ToolTipIcon.Info);
            UpdateStatus();
        }
        catch (Exception ex)
        {
            _tray.ShowBalloonTip(5000, Loc.T("app.name"), ex.Message, ToolTipIcon.Error);
        }
    }

    private void ShowLogin()
    {
        using var dialog = new LoginForm(_config, _tokens, _cloud);
        // ShowDialog runs a nested message loop, and the tokens are already saved by the time OK
        // comes back.
        if (dialog.ShowDialog() == DialogResult.OK)
        {
            _ = SyncNowAsync(false);
            UpdateStatus();
        }
    }

    private async Task SyncNowAsync(bool showTip)
    {
        // Without a token nothing is sent, and the warning appears only for user-started syncs.
        if (!_tokens.HasAccessToken)
        {
            if (showTip)
            {
                _tray.ShowBalloonTip(4000, Loc.T("app.name"), Loc.T("notify.signInFirst"), ToolTipIcon.Warning);
            }
            return;
        }

        try
        {
            var (dictionaryConflicts, snippetConflicts) = await _sync.SyncAllAsync();
            if (showTip)
            {
                // For example, 2 dictionary conflicts and 1 snippet conflict show a count of 3.
                var conflicts = dictionaryConflicts + snippetConflicts;
                var summary = conflicts > 0
                    ? Loc.T("notify.syncConflicts", conflicts)
                    : Loc.T("notify.syncOk");
                _tray.ShowBalloonTip(5000, Loc.T("app.name"), summary, ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            if (showTip)
            {
                _tray.ShowBalloonTip(5000, Loc.T("app.name"), ex.Message, ToolTipIcon.Error);
            }
        }
    }

    private async void TestCloud()
    {
        if (!_tokens.HasAccessToken)
        {
            _tray.ShowBalloonTip(4000, Loc.T("app.name"), Loc.T("notify.signInFirst"), ToolTipIcon.Warning);
            // Opens the email dialog right after the warning; the test itself does not run again
            // after sign-in.
            ShowLogin();
            return;
        }

        try
        {
            // A silent clip tests sign-in, the network and the endpoint without needing a
            // microphone; the balloon shows whatever text comes back, or the ready text for the
            // empty text that silence gives, since a balloon needs some text.
            var wav = WavGenerator.SilentWav();
            var test = await _cloud.TranscribeRestAsync(wav, DictationContext.BuildJson(_local));
            _tray.ShowBalloonTip(5000, $"{Loc.T("app.name")} cloud", string.IsNullOrEmpty(test) ? Loc.T("status.trayReady") : test, ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            _tray.ShowBalloonTip(5000, Loc.T("app.name"), ex.Message, ToolTipIcon.Error);
        }
    }

    private void SyncHubApiUrl()
    {
        using var dialog = new ApiUrlForm(_config.Config.ApiBaseUrl);
        // Cancel, or an empty or whitespace-only entry, leaves the stored URL unchanged.
        if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.ApiUrl))
        {
            // Stored trimmed and without trailing slashes; for example, text ending in "/ " is
            // saved with both removed.
            _config.SaveApiBaseUrl(dialog.ApiUrl.Trim().TrimEnd('/'));
            _tray.ShowBalloonTip(3000, Loc.T("app.name"), Loc.T("notify.apiUrlUpdated"), ToolTipIcon.Info);
            UpdateStatus();
        }
    }

    /// <summary>
    /// Opens the configuration directory in File Explorer.
    /// </summary>
    private void OpenConfigFolder() =>
        Process.Start("explorer.exe", _config.ConfigDirectory);

    private void UpdateStatus()
    {
        // An unrecognised mode is shown by its raw code.
        var mode = _config.Config.EngineMode switch
        {
            "auto" => Loc.T("engine.auto"),
            "cloud" => Loc.T("engine.cloud"),
            "local" => Loc.T("engine.local"),
            _ => _config.Config.EngineMode,
        };
        var signedIn = _tokens.HasAccessToken;
        var apiUrl = _config.Config.ApiBaseUrl;
        _tray.Text = signedIn
            ? Loc.T("status.signedIn", mode, apiUrl)
            : Loc.T("status.signedOut", mode, apiUrl);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Unhooked first so that a language change during shutdown cannot rebuild the menu of
            // an icon being disposed.
            AppLanguageStore.Shared.Changed -= OnLanguageChanged;
            _syncTimer.Dispose();
            _hotkey.Dispose();
            _dictation.CancelAsync();
            // Hiding the icon before disposing removes it from the notification area at once.
            _tray.Visible = false;
            _tray.Dispose();
        }
        base.Dispose(disposing);
    }
}
