using System.Speech.Recognition;

namespace BelviTix.Windows.Services;

/// <summary>
/// Free offline dictation via Windows built-in speech recognition (no API tokens).
/// </summary>
public sealed class LocalSpeechSession : IDisposable
{
    private SpeechRecognitionEngine? _engine;
    private string _recognized = "";
    private string _hypothesis = "";
    /// <summary>
    /// The recognizer raises its events on its own thread while Stop reads the text from the
    /// caller's thread.
    /// </summary>
    private readonly object _lock = new();

    public bool IsListening => _engine != null;

    public void Start(Action<string>? onPartial = null)
    {
        // A repeated Start discards the previous engine instead of leaking it.
        StopInternal();

        try
        {
            _engine = new SpeechRecognitionEngine();
            _engine.SetInputToDefaultAudioDevice();
            _engine.LoadGrammar(new DictationGrammar());
            // Each pause ends a phrase: recognized phrases are kept in order and the hypothesis for
            // the phrase in progress follows them, so Stop returns the whole dictation.
            _engine.SpeechHypothesized += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Result.Text))
                {
                    lock (_lock) _hypothesis = e.Result.Text;
                    onPartial?.Invoke(e.Result.Text);
                }
            };
            _engine.SpeechRecognized += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Result.Text))
                {
                    lock (_lock)
                    {
                        _recognized += " " + e.Result.Text;
                        _hypothesis = "";
                    }
                    onPartial?.Invoke(e.Result.Text);
                }
            };
            _engine.RecognizeAsync(RecognizeMode.Multiple);
        }
        catch (Exception ex)
        {
            // Releases a partly set up engine so IsListening reports false after the failure.
            StopInternal();
            throw new InvalidOperationException(
                "Windows speech recognition unavailable. Install speech language pack or use cloud mode.", ex);
        }
    }

    /// <summary>
    /// The text is read under the lock before the engine stops, so a late event cannot change what
    /// gets polished.
    /// </summary>
    public string Stop()
    {
        string text;
        lock (_lock) text = _recognized + " " + _hypothesis;
        StopInternal();
        return LocalPolish.Polish(text);
    }

    public void Cancel() => StopInternal();

    private void StopInternal()
    {
        if (_engine == null)
            return;
        // Stop errors are ignored so the engine is still disposed and cleared.
        try { _engine.RecognizeAsyncStop(); } catch { /* ignore */ }
        _engine.Dispose();
        _engine = null;
    }

    public void Dispose() => StopInternal();
}
