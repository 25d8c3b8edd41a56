// Stand-in for NAudio.WinMM's WaveInEvent, the microphone through Windows' winmm, which is not
// there off Windows. It plays the 16 kHz mono 16-bit WAV named by BELVITIX_MICROPHONE_WAV in real
// time, one BufferMilliseconds-long chunk at a time, until the file ends or StopRecording is called.
// Without such a file it throws, as a machine without a microphone does.
namespace NAudio.Wave;

public sealed class WaveInEvent : IDisposable
{
    private Thread? _thread;
    private volatile bool _stopping;

    public WaveFormat WaveFormat { get; set; } = new WaveFormat(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        var path = Environment.GetEnvironmentVariable("BELVITIX_MICROPHONE_WAV");
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            throw new InvalidOperationException("No microphone: BELVITIX_MICROPHONE_WAV names no WAV file");
        var reader = new WaveFileReader(path);
        _stopping = false;
        _thread = new Thread(() => Play(reader)) { IsBackground = true };
        _thread.Start();
    }

    private void Play(WaveFileReader reader)
    {
        using (reader)
        {
            var buffer = new byte[WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000];
            while (true)
            {
                // A buffer is handed on once it has filled, as a real device does.
                Thread.Sleep(BufferMilliseconds);
                var read = _stopping ? 0 : reader.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
            }
        }
    }

    /// <summary>
    /// Returns once the last chunk has been handed on, so nothing arrives after it.
    /// </summary>
    public void StopRecording()
    {
        _stopping = true;
        if (_thread != null && _thread != Thread.CurrentThread)
            _thread.Join();
    }

    public void Dispose() => StopRecording();
}
