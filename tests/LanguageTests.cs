/*
 * Checks UI localisation. A language saved in settings is applied at the next start through
 * AppLanguageStore and Loc. Every resource file carries all English keys, and its tray status
 * texts stay short. Language codes map to AppLanguage values, and the system default follows the
 * thread's UI culture.
 */
using System.Globalization;
using System.Text.Json;
using BelviTix.Windows.L10n;
using BelviTix.Windows.Services;

namespace BelviTix.Tests;

public class LanguageTests : TempSettings
{
    private static string ResourceDir => Path.Combine(AppContext.BaseDirectory, "L10n", "Resources");

    /// <summary>
    /// Reads L10n/Resources/&lt;code&gt;.json from the test output folder as a flat key-to-text
    /// map; for example, "en" loads en.json.
    /// </summary>
    private static Dictionary<string, string> Strings(string code) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(ResourceDir, code + ".json")))!;

    [Fact]
    public void SavedLanguageIsUsedAtTheNextStartAndSwitchesBack()
    {
        new ConfigStore().SaveUiLanguage(AppLanguage.Ru.ToCode());

        // A new ConfigStore reads back the saved code, the way a restart would, before the shared
        // store is initialized with it.
        AppLanguageStore.Shared.Initialize(new ConfigStore().Config.UiLanguage);
        Assert.Equal(AppLanguage.Ru, AppLanguageStore.Shared.Current);
        // Loc.T follows AppLanguageStore.Shared.Current, so the same key yields Russian here and
        // English after the switch.
        Assert.Equal("Выход", Loc.T("menu.quit"));

        AppLanguageStore.Shared.SetLanguage(AppLanguage.En, persist: false);
        Assert.Equal("Quit", Loc.T("menu.quit"));
    }

    [Fact]
    public void EveryLanguageHasEveryKeyAndTooltipsFitTheTray()
    {
        var english = Strings("en");
        foreach (var (_, code, _) in AppLanguageExtensions.Supported)
        {
            var strings = Strings(code);
            // Except lists English keys a translation lacks. Extra keys in a translation do not
            // fail the test.
            Assert.Empty(english.Keys.Except(strings.Keys));
            // NotifyIcon.Text throws past 63 characters.
            foreach (var engine in new[] { "engine.auto", "engine.cloud", "engine.local" })
            {
                foreach (var status in new[] { "status.signedIn", "status.signedOut" })
                    Assert.True(string.Format(strings[status], strings[engine], "http://localhost:8080/v1").Length < 64, code + " " + status);
            }
        }
    }

    /// <summary>
    /// After trimming and ignoring case, an exact code match wins. Otherwise the prefix picks the
    /// language, so zh-TW gives ZhHans and pt-PT gives PtBr. Blank and unknown codes give En.
    /// </summary>
    [Theory]
    [InlineData("pt-BR", AppLanguage.PtBr)]
    [InlineData(" ZH-hans ", AppLanguage.ZhHans)]
    [InlineData("zh-TW", AppLanguage.ZhHans)]
    [InlineData("pt-PT", AppLanguage.PtBr)]
    [InlineData("  ", AppLanguage.En)]
    [InlineData("xx", AppLanguage.En)]
    public void CodesResolveExactlyThenByPrefix(string code, AppLanguage lang) =>
        Assert.Equal(lang, AppLanguageExtensions.FromCode(code));

    [Fact]
    public void SystemDefaultMatchesTheCultureLanguage()
    {
        // The culture is restored in finally, so later tests on this thread see the original
        // culture.
        var saved = Thread.CurrentThread.CurrentUICulture;
        try
        {
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-DE");
            Assert.Equal(AppLanguage.De, AppLanguageExtensions.SystemDefault());
        }
        finally
        {
            Thread.CurrentThread.CurrentUICulture = saved;
        }
    }
}
