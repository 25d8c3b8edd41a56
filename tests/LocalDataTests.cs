/*
 * Checks three local pieces. LocalDataStore lists, versions and conflicts read back through fresh
 * store instances. LocalPolish cleans raw text. WavGenerator.SilentWav produces a correct header.
 */
using BelviTix.Windows.Models;
using BelviTix.Windows.Services;

namespace BelviTix.Tests;

public class LocalDataTests : TempSettings
{
    [Fact]
    public void ListsVersionsAndConflictsSurviveARestart()
    {
        var config = new ConfigStore();
        var store = new LocalDataStore(config);
        store.ReplaceDictionary(3, new[] { new DictionaryEntry { Word = "belvi", Replacement = "BelviTix" } });
        store.ReplaceSnippets(2, new[] { new SnippetEntry { Trigger = "sig", Expansion = "Regards" } });
        store.SetDictionaryConflicts(new[] { new DictionaryEntry { Word = "tix", Replacement = "Tix" } });

        // Fresh ConfigStore and LocalDataStore instances, so the data must come from the settings
        // folder.
        var reread = new LocalDataStore(new ConfigStore()).Data;

        Assert.Equal(3, reread.DictionaryVersion);
        Assert.Equal("BelviTix", Assert.Single(reread.Dictionary).Replacement);
        Assert.Equal(2, reread.SnippetsVersion);
        Assert.Equal("Regards", Assert.Single(reread.Snippets).Expansion);
        Assert.Equal("tix", Assert.Single(reread.DictionaryConflicts).Word);
        // Snippet conflicts were never set, yet they read back as an empty collection rather than
        // null.
        Assert.Empty(reread.SnippetConflicts);
    }

    [Theory]
    [InlineData("um, hello   world", "Hello world")]
    [InlineData("  like  the likely  plan ", "The likely plan")]
    [InlineData("   ", "")]
    public void PolishDropsFillersAndCapitalizes(string raw, string polished) =>
        Assert.Equal(polished, LocalPolish.Polish(raw));

    [Fact]
    public void SilentWavHasA16BitMonoHeader()
    {
        var wav = WavGenerator.SilentWav();

        // 16000 samples per second at 2 bytes each in mono is 32000 bytes, one second of audio,
        // after the 44-byte header.
        Assert.Equal(44 + 32000, wav.Length);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // The RIFF size counts everything after its own 8 bytes: 36 header bytes plus 32000 data
        // bytes.
        Assert.Equal(36 + 32000, BitConverter.ToInt32(wav, 4));
        // Joins the text at offset 8 with the chunk tag at offset 36 to check both markers in one
        // assertion.
        Assert.Equal("WAVEfmt data", System.Text.Encoding.ASCII.GetString(wav, 8, 8) + System.Text.Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(16000, BitConverter.ToInt32(wav, 24));
        // The byte rate is 16000 times 1 channel times 2 bytes, which is 32000. The block align at
        // offset 32 is 2, and offset 40 holds the data size.
        Assert.Equal(32000, BitConverter.ToInt32(wav, 28));
        Assert.Equal(2, BitConverter.ToInt16(wav, 32));
        Assert.Equal(32000, BitConverter.ToInt32(wav, 40));
    }
}
