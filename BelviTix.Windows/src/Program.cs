using BelviTix.Windows.L10n;
using BelviTix.Windows.Services;
using BelviTix.Windows.UI;

namespace BelviTix.Windows;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();

        // Order matters: the language store is initialized from the saved config before any form
        // or menu text is built through Loc.T.
        var config = new ConfigStore();
        AppLanguageStore.Shared.Initialize(config.Config.UiLanguage);
        var tokens = new TokenStore();
        var local = new LocalDataStore(config);
        var cloud = new CloudClient(config, tokens);
        var sync = new SyncService(config, tokens, local);
        // Blocks on the message loop until the tray context calls ExitThread from the quit item; the
        // context is then disposed, which removes the tray icon.
        using var tray = new TrayApplicationContext(config, tokens, cloud, local, sync);
        Application.Run(tray);
    }
}
