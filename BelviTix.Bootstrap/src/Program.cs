/*
 * Installs or uninstalls the BelviTix desktop app on Windows from a single executable. Main picks
 * the mode from the arguments; the install path ensures a .NET 8 Desktop Runtime, unpacks an
 * embedded zip into Program Files, and copies the running setup program into that folder as
 * Uninstall.exe. It then records the uninstall entry, Start menu shortcut and belvitix: URL scheme
 * in the registry. Because the copied binary is registered with --uninstall, the same code later
 * runs Uninstall, which removes those registry keys and folders. Both modes derive the install
 * folder the same way, from Program Files plus the product name.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using Microsoft.Win32;

namespace BelviTix.Bootstrap;

internal static class Program
{
    /// <summary>
    /// Built from DesktopRuntimeVersion, so changing that constant changes both the download and
    /// the installer file name.
    /// </summary>
    private static readonly string DesktopRuntimeInstallerUrl =
        $"https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/{DesktopRuntimeVersion}/windowsdesktop-runtime-{DesktopRuntimeVersion}-win-x64.exe";

    private const string ProductName = "BelviTix";
    private const string DesktopRuntimeVersion = "8.0.17";

    private static int Main(string[] args)
    {
        // Besides rejecting other systems, this guard lets the platform analyzer treat the
        // registry and COM calls below as Windows-only.
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("BelviTix Setup runs on Windows only.");
            return 1;
        }

        try
        {
            var installerVersion = ReadInstallerVersion();
            var installDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                ProductName);

            // Any one of three spellings selects uninstall, anywhere in the argument list, and
            // skips every install step.
            if (args.Any(a => a is "--uninstall" or "-uninstall" or "/uninstall"))
                return Uninstall(installDir, installerVersion);

            Console.WriteLine($"Installing {ProductName} {installerVersion}...");
            // The runtime is installed before anything is unpacked, so a failed runtime install
            // leaves no app files behind.
            EnsureDesktopRuntime();
            // The order matters: CopyUninstaller needs the folder that ExtractPayload creates, and
            // RegisterUninstall needs the path CopyUninstaller returns.
            ExtractPayload(installDir);
            var uninstallerPath = CopyUninstaller(installDir);
            RegisterUninstall(installDir, installerVersion, uninstallerPath);
            CreateShortcuts(installDir);
            RegisterUrlProtocol(installDir);

            Console.WriteLine($"Installed to {installDir}");
            if (!args.Any(a => a is "--silent" or "-silent" or "/silent"))
            {
                Console.WriteLine();
                Console.WriteLine("Tips:");
                Console.WriteLine("  Hold Ctrl+Shift+D to dictate.");
                Console.WriteLine("  Sign in from the tray menu to sync dictionary and notes.");
                Console.WriteLine("  For offline dictation install a Speech pack in Windows Settings.");
                Console.WriteLine();
                Console.Write("Launch BelviTix now? [Y/n] ");
                var answer = Console.ReadLine();
                // An empty answer counts as yes, and so does null, which ReadLine returns when
                // input has ended. Any answer starting with y or Y, such as "yes", also launches.
                if (string.IsNullOrWhiteSpace(answer) ||
                    answer.TrimStart().StartsWith("y", StringComparison.OrdinalIgnoreCase))
                {
                    LaunchApp(installDir);
                }
            }
            else
            {
                // Silent mode launches the app without showing tips or asking.
                LaunchApp(installDir);
            }

            return 0;
        }
        catch (Exception ex)
        {
            // Any failure in any step ends here with exit code 1. Steps that already finished are
            // not undone.
            Console.Error.WriteLine($"Install failed: {ex.Message}");
            return 1;
        }
    }

    private static string ReadInstallerVersion()
    {
        var info = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        // The build metadata after a plus sign is dropped, so "2.3.1+abc123" becomes "2.3.1".
        if (!string.IsNullOrWhiteSpace(info))
            return info.Split('+')[0];

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version?.ToString(3) ?? "1.0.0";
    }

    private static void EnsureDesktopRuntime()
    {
        if (HasDesktopRuntime())
        {
            Console.WriteLine(".NET Desktop Runtime 8.x already installed.");
            return;
        }

        Console.WriteLine("Downloading .NET 8 Desktop Runtime...");
        // A GUID in the name keeps parallel or repeated runs from clashing over the same temp
        // file.
        var tempPath = Path.Combine(Path.GetTempPath(), $"belvitix-dotnet-{Guid.NewGuid():N}.exe");
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // The download is blocking, and the 10-minute timeout covers the whole request.
            using var stream = http.GetStreamAsync(DesktopRuntimeInstallerUrl).GetAwaiter().GetResult();
            using (var file = File.Create(tempPath))
                stream.CopyTo(file);

            Console.WriteLine("Installing .NET 8 Desktop Runtime (admin)...");
            // The runas verb asks Windows for elevation, which needs UseShellExecute to be true.
            var psi = new ProcessStartInfo(tempPath, "/install /quiet /norestart")
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            using var process = Process.Start(psi)
                ?? throw new InvalidOperationException("Failed to start .NET installer");
            process.WaitForExit();
            // 3010 is the standard Windows installer code for success with a restart pending, so
            // it is accepted along with 0.
            if (process.ExitCode != 0 && process.ExitCode != 3010)
                throw new InvalidOperationException($".NET installer exited with code {process.ExitCode}");

            // The registry is checked again because a zero exit code alone is not taken as proof
            // that the runtime is installed.
            if (!HasDesktopRuntime())
                throw new InvalidOperationException(".NET Desktop Runtime still missing after install");
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool HasDesktopRuntime()
    {
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");
        if (key is null)
            return false;

        foreach (var name in key.GetValueNames())
        {
            // Any value name with the 8.0. prefix counts, so 8.0.5 satisfies the check even though
            // setup downloads 8.0.17.
            if (name.StartsWith("8.0.", StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private static void ExtractPayload(string installDir)
    {
        Directory.CreateDirectory(installDir);
        var assembly = Assembly.GetExecutingAssembly();
        // The zip is stored inside this executable as a manifest resource. It is copied to a temp
        // file because ExtractToDirectory works on a path.
        using var payload = assembly.GetManifestResourceStream("BelviTix.AppPayload")
            ?? throw new InvalidOperationException("Embedded app payload missing");
        var zipPath = Path.Combine(Path.GetTempPath(), $"belvitix-app-{Guid.NewGuid():N}.zip");
        try
        {
            using (var file = File.Create(zipPath))
                payload.CopyTo(file);

            Console.WriteLine("Extracting application files...");
            // Existing files are overwritten, so running setup again over an existing install
            // replaces the app files.
            ZipFile.ExtractToDirectory(zipPath, installDir, overwriteFiles: true);
        }
        finally
        {
            if (File.Exists(zipPath))
                File.Delete(zipPath);
        }
    }

    private static string CopyUninstaller(string installDir)
    {
        // This is the path of the running setup executable, which is copied whole so it can later
        // run in uninstall mode.
        var source = Process.GetCurrentProcess().MainModule?.FileName
            ?? throw new InvalidOperationException("Cannot resolve setup path");
        var dest = Path.Combine(installDir, "Uninstall.exe");
        File.Copy(source, dest, overwrite: true);
        return dest;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RegisterUninstall(string installDir, string version, string uninstallerPath)
    {
        using var key = Registry.LocalMachine.CreateSubKey(
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BelviTix");
        // These values make the program appear in the Windows installed-apps list. NoModify and
        // NoRepair hide the modify and repair options there.
        key.SetValue("DisplayName", ProductName);
        key.SetValue("DisplayVersion", version);
        key.SetValue("Publisher", ProductName);
        key.SetValue("InstallLocation", installDir);
        key.SetValue("DisplayIcon", Path.Combine(installDir, "BelviTix.exe"));
        key.SetValue("UninstallString", $"\"{uninstallerPath}\" --uninstall");
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void RegisterUrlProtocol(string installDir)
    {
        var exe = Path.Combine(installDir, "BelviTix.exe");
        using var key = Registry.ClassesRoot.CreateSubKey("belvitix");
        key.SetValue("", "URL:BelviTix Protocol");
        // The empty "URL Protocol" value is what marks this class key as a URL scheme handler.
        key.SetValue("URL Protocol", "");
        using var icon = key.CreateSubKey("DefaultIcon");
        icon.SetValue("", $"\"{exe}\",0");
        using var command = key.CreateSubKey(@"shell\open\command");
        // %1 passes the full belvitix: link to the app as its single argument.
        command.SetValue("", $"\"{exe}\" \"%1\"");
    }

    private static void CreateShortcuts(string installDir)
    {
        var exe = Path.Combine(installDir, "BelviTix.exe");
        var programs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs),
            ProductName);
        Directory.CreateDirectory(programs);
        CreateShortcut(Path.Combine(programs, $"{ProductName}.lnk"), exe, installDir);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void CreateShortcut(string shortcutPath, string targetPath, string workingDir)
    {
        // WScript.Shell is created through COM by its ProgID and used through dynamic, so no
        // interop assembly is referenced.
        dynamic shell = Activator.CreateInstance(
            Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell unavailable"))!;
        try
        {
            var link = shell.CreateShortcut(shortcutPath);
            link.TargetPath = targetPath;
            link.WorkingDirectory = workingDir;
            link.Description = ProductName;
            link.Save();
        }
        finally
        {
            if (shell is IDisposable d)
                d.Dispose();
        }
    }

    private static void LaunchApp(string installDir)
    {
        var exe = Path.Combine(installDir, "BelviTix.exe");
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = installDir });
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static int Uninstall(string installDir, string version)
    {
        Console.WriteLine($"Uninstalling {ProductName} {version}...");
        try
        {
            // Registry cleanup failures are ignored so that the shortcut and folder removal below
            // still run.
            Registry.LocalMachine.DeleteSubKeyTree(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BelviTix", throwOnMissingSubKey: false);
        }
        catch { }

        try
        {
            Registry.ClassesRoot.DeleteSubKeyTree("belvitix", throwOnMissingSubKey: false);
        }
        catch { }

        var programs = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), ProductName);
        if (Directory.Exists(programs))
            Directory.Delete(programs, recursive: true);

        // The registered uninstaller is Uninstall.exe inside the install folder, which cannot be
        // deleted while it runs; cmd then removes the folder once this process has exited.
        var self = Process.GetCurrentProcess().MainModule?.FileName;
        // The folder is compared case-insensitively on full paths. If setup runs from elsewhere,
        // the folder is deleted directly instead.
        if (self != null && string.Equals(Path.GetDirectoryName(Path.GetFullPath(self)),
                Path.GetFullPath(installDir), StringComparison.OrdinalIgnoreCase))
        {
            var cleanup = new ProcessStartInfo("cmd.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath(),
            };
            // Pinging localhost three times waits about two seconds so this process can exit
            // first. The redirect and the ampersand are separate arguments that cmd reads as
            // operators.
            foreach (var arg in new[] { "/c", "ping", "-n", "3", "localhost", ">nul", "&", "rmdir", "/s", "/q", installDir })
                cleanup.ArgumentList.Add(arg);
            Process.Start(cleanup);
        }
        else if (Directory.Exists(installDir))
            Directory.Delete(installDir, recursive: true);

        // Only the install folder and Start menu folder are removed. The path named here is never
        // touched.
        Console.WriteLine("Uninstall complete. User data in %APPDATA%\\BelviTix was preserved.");
        return 0;
    }
}
