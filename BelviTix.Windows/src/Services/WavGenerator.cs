/*
 * Builds WAV files from raw 16-bit PCM by prepending the standard 44-byte RIFF header, written
 * field by field in little-endian order.
 */
namespace BelviTix.Windows.Services;

internal static class WavGenerator
{
    public static byte[] SilentWav(int sampleRate = 16000, int seconds = 1)
    {
        // Two bytes per 16-bit mono sample: the defaults give 16000 × 1 × 2 = 32000 zero bytes, a
        // 32044-byte file.
        var pcm = new byte[sampleRate * seconds * 2];
        return PcmToWav(pcm, sampleRate, 1);
    }

    public static byte[] PcmToWav(byte[] pcm, int sampleRate, int channels)
    {
        int dataSize = pcm.Length;
        var wav = new byte[44 + dataSize];
        WriteAscii(wav, 0, "RIFF");
        // The RIFF size counts everything after this field: 36 header bytes plus the data.
        WriteLe32(wav, 4, (uint)(36 + dataSize));
        WriteAscii(wav, 8, "WAVEfmt ");
        WriteLe32(wav, 16, 16);
        WriteLe16(wav, 20, 1);
        WriteLe16(wav, 22, (ushort)channels);
        WriteLe32(wav, 24, (uint)sampleRate);
        // Byte rate; for 16 kHz mono this is 16000 × 1 × 2 = 32000, and the block align below is
        // 2.
        WriteLe32(wav, 28, (uint)(sampleRate * channels * 2));
        WriteLe16(wav, 32, (ushort)(channels * 2));
        WriteLe16(wav, 34, 16);
        WriteAscii(wav, 36, "data");
        WriteLe32(wav, 40, (uint)dataSize);
        Buffer.BlockCopy(pcm, 0, wav, 44, dataSize);
        return wav;
    }

    private static void WriteAscii(byte[] buf, int offset, string s)
    {
        for (int i = 0; i < s.Length; i++)
            buf[offset + i] = (byte)s[i];
    }

    private static void WriteLe16(byte[] buf, int offset, ushort v)
    {
        buf[offset] = (byte)v;
        buf[offset + 1] = (byte)(v >> 8);
    }

    private static void WriteLe32(byte[] buf, int offset, uint v)
    {
        buf[offset] = (byte)v;
        buf[offset + 1] = (byte)(v >> 8);
        buf[offset + 2] = (byte)(v >> 16);
        buf[offset + 3] = (byte)(v >> 24);
    }
}
