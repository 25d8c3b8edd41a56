/*
 * Runs local-mode dictation from start to finish. Before the service is built,
 * BELVITIX_MICROPHONE_WAV is set to a WAV made by Speech. Spoken phrases must come back as
 * partials and a polished transcript. Silence must fail with "No speech detected". Either way the
 * service must stop recording.
 */
using BelviTix.Windows.Services;

namespace BelviTix.Tests;

public class LocalDictationTests : TempSettings
{
    /// <summary>
    /// Saves the engine mode as local before building the service, so routing picks the local
    /// engine.
    /// </summary>
    private static HybridDictationService LocalDictation()
    {
        var config = new ConfigStore();
        config.SaveEngineMode("local");
        var tokens = new TokenStore();
        return new HybridDictationService(config, tokens, new LocalDataStore(config), new CloudClient(config, tokens));
    }

    [Fact]
    public async Task EveryPhraseOfTheDictationComesBackPolished()
    {
        Environment.SetEnvironmentVariable("BELVITIX_MICROPHONE_WAV", Speech.Wav(Dir, "hello world", "the weather is nice today"));
        var dictation = LocalDictation();
        var heard = new List<string>();

        await dictation.StartRecordingAsync(partial => { lock (heard) heard.Add(partial); });
        // Polls every 100 ms, for up to 30 seconds, until a partial contains the last phrase. The
        // lock guards the list shared with the callback.
        await Speech.WaitUntil(() => { lock (heard) return heard.Any(p => p.Contains("today")); });
        var text = await dictation.StopAndTranscribeAsync();

        // The two phrases join into one sentence, capitalized by polishing.
        Assert.Equal("Hello world the weather is nice today", text);
        Assert.False(dictation.IsRecording);
    }

    [Fact]
    public async Task SilenceIsNoSpeechAndLeavesTheServiceIdle()
    {
        Environment.SetEnvironmentVariable("BELVITIX_MICROPHONE_WAV", Speech.Silence(Dir, 2));
        var dictation = LocalDictation();

        await dictation.StartRecordingAsync(null);
        // The silence file lasts two seconds, so this wait lets all of it play before stopping.
        await Task.Delay(2000);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => dictation.StopAndTranscribeAsync());

        Assert.Equal("No speech detected", error.Message);
        Assert.False(dictation.IsRecording);
    }
}
