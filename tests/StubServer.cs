/*
 * Starts the BelviTix.StubServer build under dotnet on a free loopback port. The constructor
 * blocks until the server answers, then exposes Url. Dispose kills the process, so every test
 * using one gets its own server.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace BelviTix.Tests;

/// <summary>
/// The cloud service stand-in from stubs/server, started on a free loopback port, so each test
/// has its own accounts' lists.
/// </summary>
public sealed class StubServer : IDisposable
{
    public const string Email = "demo@belvitix.local";
    public const string Password = "demo-password";
    private readonly Process _process;

    public StubServer()
    {
        // Binds port 0 so the system picks an unused port, reads it back, then releases it for the
        // server to bind.
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/v1";
        var dll = Path.Combine(TempSettings.RepoRoot, "stubs", "server", "bin", TempSettings.Configuration, "net10.0", "BelviTix.StubServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}") { UseShellExecute = false })!;
        using var http = new HttpClient();
        // Polls up to 100 times, 200 ms apart, which is about 20 seconds. A 401 from an
        // unauthenticated sync request means the server is up. Connection failures surface from
        // .Result as AggregateException and are retried.
        for (var tries = 0; tries < 100; tries++)
        {
            try
            {
                if (http.GetAsync(Url + "/sync/dictionary").Result.StatusCode == HttpStatusCode.Unauthorized)
                    return;
            }
            catch (AggregateException)
            {
            }
            Thread.Sleep(200);
        }
        throw new InvalidOperationException("The stub server did not start");
    }

    public string Url { get; }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Kill stops the server started in the constructor. Dispose then releases the Process
        // handle.
        _process.Kill();
        _process.Dispose();
    }
}
