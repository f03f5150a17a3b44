using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Infrastructure.TdLib;
using TgArchive.Server;

namespace TgArchive.Tests;

/// <summary>
/// The real server, started as the README starts it, on a free loopback port and a fresh data root;
/// and the helpers the tests share.
/// </summary>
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

    /// <summary>The repository's root folder, found upwards from the tests' build.</summary>
    internal static string RepositoryRoot()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "TgArchive.sln"))) root = root.Parent!;
        return root.FullName;
    }

    private static readonly Lock DataRootGate = new();

    /// <summary>Runs create with TG_ARCHIVE_DATA_DIR set to root: AppPaths reads it only in its constructor, so it is set just around that call, one test at a time.</summary>
    internal static T WithDataRoot<T>(string root, Func<T> create)
    {
        lock (DataRootGate)
        {
            var previous = Environment.GetEnvironmentVariable("TG_ARCHIVE_DATA_DIR");
            Environment.SetEnvironmentVariable("TG_ARCHIVE_DATA_DIR", root);
            try { return create(); }
            finally { Environment.SetEnvironmentVariable("TG_ARCHIVE_DATA_DIR", previous); }
        }
    }

    internal static Task<(HttpStatusCode Status, JsonElement Body)> Send(ServerProcess server, HttpMethod method, string path, object? body = null, string? origin = null,
        Action<HttpRequestMessage>? setup = null) =>
        Send(server.Client, method, path, body, origin, setup);

    internal static async Task<(HttpStatusCode Status, JsonElement Body)> Send(HttpClient client, HttpMethod method, string path, object? body = null, string? origin = null,
        Action<HttpRequestMessage>? setup = null)
    {
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        if (origin is not null) request.Headers.Add("Origin", origin);
        setup?.Invoke(request);
        using var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone());
    }

    /// <summary>The website stand-in (stubs/website), started as the README starts it, on a free loopback port.</summary>
    internal sealed class Website : IDisposable
    {
        private readonly Process process;
        public string Url { get; }

        public Website()
        {
            var port = FreePort();
            Url = $"http://127.0.0.1:{port}";
            process = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { Path.Combine(RepositoryRoot(), "stubs", "website", "refusing_website.py"), port.ToString() } })!;
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                try { using var socket = new TcpClient(); socket.Connect(IPAddress.Loopback, port); break; }
                catch (SocketException) when (DateTime.UtcNow < deadline) { Thread.Sleep(100); }
            }
        }

        public void Dispose() { process.Kill(); process.WaitForExit(); process.Dispose(); }
    }

    /// <summary>The running server's data root, for the real classes opened beside it in the test.</summary>
    internal sealed record Paths(string DataRoot) : IAppPaths
    {
        public string HostDatabasePath => Path.Combine(DataRoot, "host.sqlite");
        public string SecretsPath => Path.Combine(DataRoot, "secrets", "secrets.bin");
        public string LocalFavoritesRoot => Path.Combine(DataRoot, "local-favorites");
        public string AccountRoot(Guid accountId) => Path.Combine(DataRoot, "accounts", accountId.ToString("N"));
        public string AccountDatabasePath(Guid accountId) => Path.Combine(AccountRoot(accountId), "archive.sqlite");
        public string TdLibDatabasePath(Guid accountId) => Path.Combine(AccountRoot(accountId), "tdlib");
        public string PermanentMediaRoot(Guid accountId) => Path.Combine(AccountRoot(accountId), "media");
        public string EphemeralMediaRoot(Guid accountId) => Path.Combine(AccountRoot(accountId), "ephemeral");
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        if (!process.HasExited) process.Kill(true);
        await process.WaitForExitAsync();
        try { Directory.Delete(DataRoot, true); } catch (IOException) { }
    }
}

/// <summary>
/// Program's server in this process, its data root set through TG_ARCHIVE_DATA_DIR, so the test can
/// take the coordinator from its services for its own SetPausedAsync(false). Start it with StartAsync.
/// </summary>
internal sealed class InProcessServer : WebApplicationFactory<Program>
{
    public Guid Account { get; set; }
    public HttpClient Client { get; private set; } = null!;
    public TelegramRuntimeCoordinator Runtime => Services.GetRequiredService<TelegramRuntimeCoordinator>();
    public IArchiveStore Store => Services.GetRequiredService<IArchiveStoreFactory>().For(Account);

    // TdJsonGateway's receive thread reads td_receive for the whole process and never ends, so all
    // in-process servers share the one gateway; a second one would take the replies meant for the first.
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureTestServices(services => services.AddSingleton<ITdJsonGateway>(StandInTdLib.Gateway));

    /// <summary>Started on the data root (an account created there beforehand is the one it serves), once its startup service has run.</summary>
    public static async Task<InProcessServer> StartAsync(string dataRoot)
    {
        var server = new InProcessServer();
        ServerProcess.WithDataRoot(dataRoot, () => server.Services);
        server.Client = server.CreateClient();
        server.Account = (await server.Services.GetRequiredService<IHostStore>().GetAccountsAsync()).FirstOrDefault()?.Id ?? Guid.Empty;
        await server.Services.GetServices<IHostedService>().OfType<ArchiveRuntimeStartupService>().Single().ExecuteTask!;
        return server;
    }

    /// <summary>Signs the account in with the stand-in's phone number and code (manual API credentials first).</summary>
    public async Task SignInAsync(string phone, string code)
    {
        var account = $"api/accounts/{Account}";
        await ServerProcess.Send(Client, HttpMethod.Put, "api/settings/credentials/manual", new { ApiId = 1, ApiHash = "stand-in" });
        await RuntimeTests.Until(async () => RuntimeTests.State((await ServerProcess.Send(Client, HttpMethod.Get, $"{account}/authorization")).Body) == AccountRuntimeState.WaitingForPhoneNumber);
        await ServerProcess.Send(Client, HttpMethod.Post, $"{account}/authorization/phone", new ValueRequest(phone));
        await RuntimeTests.Until(async () => RuntimeTests.State((await ServerProcess.Send(Client, HttpMethod.Get, $"{account}/authorization")).Body) == AccountRuntimeState.WaitingForCode);
        await ServerProcess.Send(Client, HttpMethod.Post, $"{account}/authorization/code", new ValueRequest(code));
        await RuntimeTests.Until(async () => RuntimeTests.State((await ServerProcess.Send(Client, HttpMethod.Get, $"{account}/authorization")).Body) == AccountRuntimeState.Ready);
    }

    public override async ValueTask DisposeAsync()
    {
        await Runtime.StopAccountAsync(Account);
        await base.DisposeAsync();
    }
}
