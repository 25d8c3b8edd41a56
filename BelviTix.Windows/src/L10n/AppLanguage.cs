/*
 * Maps the app's supported UI languages to culture-style codes and native display names, and turns
 * stored or system culture strings back into a language. One table drives both directions, so
 * Supported, ToCode and FromCode stay in step. Blank, null or unrecognised codes fall back to
 * English.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelviTix.Windows.L10n;

public enum AppLanguage
{
    En,
    Ru,
    ZhHans,
    Es,
    De,
    Fr,
    Ja,
    PtBr,
    Ko,
    It,
}

public static class AppLanguageExtensions
{
    /// <summary>
    /// Every enum value needs a row here, or ToCode throws because First finds no match. Row order
    /// is the order Supported exposes.
    /// </summary>
    private static readonly (AppLanguage Lang, string Code, string Display)[] All =
    {
        (AppLanguage.En, "en", "English"),
        (AppLanguage.Ru, "ru", "Русский"),
        (AppLanguage.ZhHans, "zh-Hans", "中文 (简体)"),
        (AppLanguage.Es, "es", "Español"),
        (AppLanguage.De, "de", "Deutsch"),
        (AppLanguage.Fr, "fr", "Français"),
        (AppLanguage.Ja, "ja", "日本語"),
        (AppLanguage.PtBr, "pt-BR", "Português (Brasil)"),
        (AppLanguage.Ko, "ko", "한국어"),
        (AppLanguage.It, "it", "Italiano"),
    };

    public static IReadOnlyList<(AppLanguage Lang, string Code, string Display)> Supported => All;

    public static string ToCode(this AppLanguage lang) => All.First(x => x.Lang == lang).Code;

    public static AppLanguage FromCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code)) return AppLanguage.En;
        // Matching is case-insensitive after trimming, so " PT-br " gives PtBr.
        var t = code.Trim();
        foreach (var row in All)
        {
            if (string.Equals(row.Code, t, StringComparison.OrdinalIgnoreCase)) return row.Lang;
        }
        // Regional variants with no exact row, such as "zh-Hant" or "pt-PT", fall to the only
        // Chinese or Portuguese entry.
        if (t.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return AppLanguage.ZhHans;
        if (t.StartsWith("pt", StringComparison.OrdinalIgnoreCase)) return AppLanguage.PtBr;
        return AppLanguage.En;
    }

    /// <summary>
    /// Uses the current thread's UI culture language, so "de-DE" gives De; "zh-*" and "pt-*"
    /// cultures reach ZhHans and PtBr through FromCode's prefix checks.
    /// </summary>
    public static AppLanguage SystemDefault() => FromCode(System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
}
