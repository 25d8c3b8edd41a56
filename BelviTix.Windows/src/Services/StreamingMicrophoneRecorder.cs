/*
 * Captures 16 kHz 16-bit mono microphone audio, keeping every chunk in a memory buffer while
 * passing each one to PcmChunkAvailable subscribers as it arrives. StopToWav ends capture and
 * returns the buffered audio as a WAV file.
 */
using NAudio.Wave;

namespace BelviTix.Windows.Services;

internal sealed class StreamingMicrophoneRecorder : IDisposable
{
    private WaveInEvent? _waveIn;
    private MemoryStream? _buffer;
    /// <summary>
    /// The capture thread writes the buffer while StopToWav copies and disposes it on the caller's.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Byte offset of the next chunk within this recording; 50 ms buffers at 32000 bytes per second
    /// typically give 1600-byte chunks, so offsets run 0, 1600, 3200.
    /// </summary>
    private int _bytePosition;
    private int _packetCount;
    private bool _recording;

    public bool IsRecording => _recording;
    public int PacketCount => _packetCount;
    public event Action<byte[], int>? PcmChunkAvailable;

    public void Start()
    {
        if (_recording)
            return;

        _buffer = new MemoryStream();
        _bytePosition = 0;
        _packetCount = 0;
        _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 50 };
        _waveIn.DataAvailable += OnDataAvailable;
        _waveIn.StartRecording();
        _recording = true;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0)
            return;
        // A new array gives subscribers and the buffer data of their own, independent of the
        // event's buffer.
        var chunk = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, chunk, 0, e.BytesRecorded);
        lock (_lock)
            _buffer?.Write(chunk, 0, chunk.Length);
        PcmChunkAvailable?.Invoke(chunk, _bytePosition);
        _bytePosition += chunk.Length;
        _packetCount++;
    }

    public byte[] StopToWav()
    {
        // Stopping without a recording returns one second of silence instead of an empty file.
        if (!_recording || _waveIn == null)
            return WavGenerator.SilentWav();

        _waveIn.StopRecording();
        _waveIn.DataAvailable -= OnDataAvailable;
        _waveIn.Dispose();
        _waveIn = null;
        _recording = false;

        byte[] pcm;
        // Under the lock, a callback arriving later finds _buffer null and writes nothing.
        lock (_lock)
        {
            pcm = _buffer?.ToArray() ?? Array.Empty<byte>();
            _buffer?.Dispose();
            _buffer = null;
        }
        return WavGenerator.PcmToWav(pcm, 16000, 1);
    }

    public void Dispose()
    {
        _waveIn?.StopRecording();
        if (_waveIn != null)
            _waveIn.DataAvailable -= OnDataAvailable;
        _waveIn?.Dispose();
        _buffer?.Dispose();
    }
}
