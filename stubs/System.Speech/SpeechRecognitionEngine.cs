// Stand-in for Windows' offline speech recognizer (System.Speech.Recognition), which Mono does not
// have. Its default audio device is the WAV named by BELVITIX_MICROPHONE_WAV, as for the microphone
// stand-in, and pocketsphinx (Debian's pocketsphinx and pocketsphinx-en-us) does the recognition:
// for each utterance it hears, SpeechHypothesized and then SpeechRecognized are raised, through the
// synchronization context the engine was made on, as Windows' engine does.
using System.Diagnostics;

namespace System.Speech.Recognition;

public enum RecognizeMode
{
    Multiple,
}

public sealed class DictationGrammar
{
}

public sealed class RecognitionResult
{
    internal RecognitionResult(string text) => Text = text;
    public string Text { get; }
}

public sealed class SpeechHypothesizedEventArgs : EventArgs
{
    internal SpeechHypothesizedEventArgs(RecognitionResult result) => Result = result;
    public RecognitionResult Result { get; }
}

public sealed class SpeechRecognizedEventArgs : EventArgs
{
    internal SpeechRecognizedEventArgs(RecognitionResult result) => Result = result;
    public RecognitionResult Result { get; }
}

public sealed class SpeechRecognitionEngine : IDisposable
{
    private readonly SynchronizationContext _context = SynchronizationContext.Current ?? new SynchronizationContext();
    private string? _input;
    private Process? _recognizer;
    private volatile bool _stopped;

    public event EventHandler<SpeechHypothesizedEventArgs>? SpeechHypothesized;
    public event EventHandler<SpeechRecognizedEventArgs>? SpeechRecognized;

    public void SetInputToDefaultAudioDevice()
    {
        var path = Environment.GetEnvironmentVariable("BELVITIX_MICROPHONE_WAV");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            throw new InvalidOperationException("No audio input device: BELVITIX_MICROPHONE_WAV names no WAV file");
        _input = path;
    }

    public void LoadGrammar(DictationGrammar grammar)
    {
        // pocketsphinx's default language model is its dictation grammar.
    }

    public void RecognizeAsync(RecognizeMode mode)
    {
        if (_input == null)
            throw new InvalidOperationException("No audio input set");
        _stopped = false;
        // pocketsphinx_continuous prints one line per utterance.
        var start = new ProcessStartInfo("pocketsphinx_continuous", $"-infile \"{_input}\" -logfn /dev/null")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        _recognizer = Process.Start(start) ?? throw new InvalidOperationException("pocketsphinx did not start");
        _recognizer.OutputDataReceived += (_, e) =>
        {
            var text = e.Data?.Trim();
            if (string.IsNullOrEmpty(text) || _stopped)
                return;
            var result = new RecognitionResult(text!);
            _context.Send(_ =>
            {
                SpeechHypothesized?.Invoke(this, new SpeechHypothesizedEventArgs(result));
                SpeechRecognized?.Invoke(this, new SpeechRecognizedEventArgs(result));
            }, null);
        };
        _recognizer.BeginOutputReadLine();
    }

    public void RecognizeAsyncStop()
    {
        _stopped = true;
        if (_recognizer != null && !_recognizer.HasExited)
            _recognizer.Kill();
    }

    public void Dispose()
    {
        RecognizeAsyncStop();
        _recognizer?.Dispose();
        _recognizer = null;
    }
}
