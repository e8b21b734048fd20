using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

// Starts the control-server stand-in (stubs/server) on a free loopback port for the tests that talk to it.
public sealed class ControlServer : IDisposable
{
    private readonly Process node;
    public readonly string Endpoint;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public ControlServer()
    {
        int port = FreePort();
        Endpoint = "http://127.0.0.1:" + port;
        string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "server", "server.mjs"));
        node = Process.Start(new ProcessStartInfo("node", "\"" + script + "\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
        if (node.StandardOutput.ReadLine() == null) throw new InvalidOperationException("The control server stand-in did not start.");
    }

    public void Dispose()
    {
        if (!node.HasExited) node.Kill();
        node.Dispose();
    }
}
