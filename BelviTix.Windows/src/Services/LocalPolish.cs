/*
 * Tidies recognized text: trims it, strips English and Cyrillic filler words with any commas or
 * spaces after them, collapses whitespace and capitalizes the first letter.
 */
using System.Text.RegularExpressions;

namespace BelviTix.Windows.Services;

public static class LocalPolish
{
    private static readonly Regex Fillers = new(@"(?i)\b(uh|um|er|like|you know|э-э|э|мм|ну)\b[,\s]*",
        RegexOptions.Compiled);

    public static string Polish(string raw)
    {
        var text = raw.Trim();
        if (text.Length == 0)
            return text;

        // Example: "um, hello   world" loses "um, " here, then collapses to "hello world" and
        // becomes "Hello world".
        text = Fillers.Replace(text, "");
        text = Regex.Replace(text, @"\s+", " ");
        if (text.Length > 0 && char.IsLower(text[0]))
            text = char.ToUpper(text[0]) + text[1..];
        return text;
    }
}
