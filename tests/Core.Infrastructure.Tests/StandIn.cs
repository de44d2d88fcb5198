using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

// The settings stores read CORE_DATA_DIR from the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.Infrastructure.Tests;

/// <summary>Runs a python stand-in from stubs/ on a free loopback port until disposed.</summary>
public abstract class StandIn : IDisposable
{
    /// <summary>
    /// Kept so Dispose can stop the script.
    /// </summary>
    private readonly Process _process;

    protected StandIn(string script, params string[] args)
    {
        // Binding to port 0 lets the operating system pick a free port. The listener is stopped
        // before the script starts so that the script can bind the port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The script runs directly under python3 with its arguments passed one by one, so no shell
        // parses them.
        var start = new ProcessStartInfo("python3") { UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(RepoRoot(), "stubs", script));
        foreach (var arg in new[] { "--port", Port.ToString() }.Concat(args))
        {
            start.ArgumentList.Add(arg);
        }

        _process = Process.Start(start)!;
        // Polls up to 100 times, 100 ms apart, which gives the script about 10 seconds to start
        // listening.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }

        // Reached only when all 100 connection attempts failed.
        throw new InvalidOperationException("Stand-in did not start: " + script);
    }

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test binaries' directory until it finds the one holding
        // Enterprise.slnx, and throws if it reaches the filesystem root.
        while (!File.Exists(Path.Combine(dir.FullName, "Enterprise.slnx")))
        {
            dir = dir.Parent ?? throw new InvalidOperationException("Enterprise.slnx not found.");
        }

        return dir.FullName;
    }

    public static string TempDir()
    {
        // Each call returns a new Guid-named directory under core-infra-tests in the system temp
        // path; nothing here deletes it.
        var path = Path.Combine(Path.GetTempPath(), "core-infra-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Kills the script and waits for it to exit before releasing the process handle.
    /// </summary>
    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }
}
