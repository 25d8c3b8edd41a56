/*
 * Builds the context sent with dictation requests. It holds fixed device fields, empty project
 * fields, a casual style hint and the user's dictionary replacements as terms. The same anonymous
 * object feeds the WebSocket start message and, as a JSON string, the REST upload.
 */
using System.Text.Json;
using BelviTix.Windows.Models;

namespace BelviTix.Windows.Services;

public static class DictationContext
{
    public static object Build(LocalDataStore local)
    {
        // Terms keep the dictionary's order and duplicates; only null, empty or whitespace
        // replacements are dropped.
        var terms = local.Data.Dictionary
            .Select(d => d.Replacement)
            .Where(r => !string.IsNullOrWhiteSpace(r))
            .ToList();

        return new
        {
            device = new
            {
                app_id = "app.belvitix.windows",
                app_name = "BelviTix",
                device_locale = "personal",
            },
            project = new
            {
                project_name = "",
                file_name = "",
                language_hint = "",
            },
            terms,
            style_hint = "casual",
        };
    }

    public static string BuildJson(LocalDataStore local) =>
        JsonSerializer.Serialize(Build(local));
}
