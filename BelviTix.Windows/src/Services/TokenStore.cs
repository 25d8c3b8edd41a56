/*
 * Holds the access and refresh tokens in memory and in a JSON file, loading the file once when
 * constructed; Save and Clear change memory and file together.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelviTix.Windows.Services;

/// <summary>Stores tokens as JSON under %APPDATA%\BelviTix.</summary>
public sealed class TokenStore
{
    private readonly string _path;
    private TokenBundle _bundle = new();

    public TokenStore()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelviTix");
        // Creating the folder first lets Save write without checking for it; the call does nothing
        // when the folder exists.
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "tokens.json");

        // A file holding JSON null, or a truncated or corrupt one, leaves an empty bundle, so
        // HasAccessToken is false.
        if (File.Exists(_path))
        {
            try
            {
                // Only JSON errors are caught; a file system error while reading still throws out
                // of the constructor.
                _bundle = JsonSerializer.Deserialize<TokenBundle>(File.ReadAllText(_path)) ?? new();
            }
            catch (JsonException)
            {
            }
        }
    }

    /// <summary>
    /// An empty string counts as no token.
    /// </summary>
    public bool HasAccessToken => !string.IsNullOrEmpty(_bundle.AccessToken);
    public string? AccessToken => _bundle.AccessToken;

    public void Save(string access, string refresh)
    {
        _bundle = new TokenBundle { AccessToken = access, RefreshToken = refresh };
        // With no naming policy, the keys are the C# property names AccessToken and RefreshToken.
        File.WriteAllText(_path, JsonSerializer.Serialize(_bundle, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void Clear()
    {
        _bundle = new TokenBundle();
        if (File.Exists(_path))
            File.Delete(_path);
    }

    private sealed class TokenBundle
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
    }
}
