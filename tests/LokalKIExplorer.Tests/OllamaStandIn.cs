/*
 * Runs the executable named ollama from the test output folder on a loopback port, passing the
 * served model names as arguments. The port goes in through OLLAMA_HOST. Its first stdout line
 * serves as the ready signal. Dispose kills the process and waits for it to exit. FreePort asks
 * the OS for an unused loopback port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace LokalKIExplorer.Tests;

/// <summary>Starts the Ollama stand-in from stubs/ollama, built beside the tests, and stops it again.</summary>
internal sealed class OllamaStandIn : IDisposable
{
    private readonly Process _process;

    public OllamaStandIn(int port, params string[] models)
    {
        Endpoint = new Uri($"http://127.0.0.1:{port}/");
        var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ollama"))
        {
            RedirectStandardOutput = true,
            Environment = { ["OLLAMA_HOST"] = $"127.0.0.1:{port}" },
        };
        foreach (var model in models)
            start.ArgumentList.Add(model);
        // ReadLine blocks until the first line; null means stdout closed before any line arrived.
        _process = Process.Start(start)!;
        // The stand-in prints its one line once it listens.
        if (_process.StandardOutput.ReadLine() is null)
            throw new InvalidOperationException($"The Ollama stand-in did not start on port {port}.");
    }

    public Uri Endpoint { get; }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused port, which is read back and then released.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        // Waiting for exit before disposing ensures the process is gone when Dispose returns.
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
