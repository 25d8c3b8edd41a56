using System.Diagnostics;

namespace BelviTix.Tests;

/// <summary>
/// Makes the WAVs the microphone stand-in plays: speech from flite, converted by sox to 16 kHz
/// mono 16-bit.
/// </summary>
internal static class Speech
{
    /// <summary>
    /// Each phrase is followed by a second of silence, so the recognizer hears a pause after it.
    /// </summary>
    public static string Wav(string dir, params string[] phrases)
    {
        var parts = new List<string>();
        foreach (var phrase in phrases)
        {
            var spoken = Path.Combine(dir, $"spoken{parts.Count}.wav");
            var part = Path.Combine(dir, $"part{parts.Count}.wav");
            Run("flite", $"-voice slt -t \"{phrase}\" -o \"{spoken}\"");
            Run("sox", $"\"{spoken}\" -r 16000 -c 1 -b 16 \"{part}\" pad 0 1");
            parts.Add($"\"{part}\"");
        }
        var wav = Path.Combine(dir, "mic.wav");
        Run("sox", string.Join(" ", parts) + $" \"{wav}\"");
        return wav;
    }

    public static string Silence(string dir, double seconds)
    {
        var wav = Path.Combine(dir, "silence.wav");
        Run("sox", $"-n -r 16000 -c 1 -b 16 \"{wav}\" trim 0 {seconds}");
        return wav;
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        for (var waited = 0; !condition() && waited < seconds * 10; waited++)
            await Task.Delay(100);
    }

    private static void Run(string file, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"{file} {arguments} exited with {process.ExitCode}");
    }
}
