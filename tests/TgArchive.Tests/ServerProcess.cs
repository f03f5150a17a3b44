using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace TgArchive.Tests;

/// <summary>The real server, started as the README starts it, on a free loopback port and a fresh data root.</summary>
public sealed class ServerProcess : IAsyncDisposable
{
    private readonly Process process;
    public string DataRoot { get; }
    public Uri BaseAddress { get; }
    public HttpClient Client { get; }

    public ServerProcess(IReadOnlyDictionary<string, string>? environment = null)
    {
        DataRoot = Directory.CreateTempSubdirectory("tgarchive-").FullName;
        var port = FreePort();
        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "TgArchive.Server.dll"), "--urls", BaseAddress.ToString().TrimEnd('/') },
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        start.Environment["TG_ARCHIVE_DATA_DIR"] = DataRoot;
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) start.Environment[key] = value;
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Client = new HttpClient { BaseAddress = BaseAddress };
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            if (process.HasExited) throw new InvalidOperationException($"server exited with {process.ExitCode}");
            try
            {
                using var socket = new TcpClient();
                socket.Connect(IPAddress.Loopback, port);
                break;
            }
            catch (SocketException) when (DateTime.UtcNow < deadline) { Thread.Sleep(200); }
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        if (!process.HasExited) process.Kill(true);
        await process.WaitForExitAsync();
        try { Directory.Delete(DataRoot, true); } catch (IOException) { }
    }
}
