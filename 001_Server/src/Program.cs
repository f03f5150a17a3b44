using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Server;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Listen(System.Net.IPAddress.Loopback, ServerPort(builder.Configuration)));
builder.Services.AddSignalR();
builder.Services.AddSingleton<IRealtimeSink, SignalRRealtimeSink>();
builder.Services.AddSingleton<IAppPaths, AppPaths>();
builder.Services.AddSingleton(TimeProvider.System);

var app = builder.Build();
var api = app.MapGroup("/api").AddEndpointFilter<UiProblemFilter>();
app.MapHub<ArchiveHub>("/hubs/archive");
app.Run();

// The port comes from --urls (or ASPNETCORE_URLS); the host itself is always 127.0.0.1.
static int ServerPort(IConfiguration configuration) =>
    configuration["urls"] is { Length: > 0 } urls ? new Uri(urls.Split(';')[0].Replace("*", "localhost").Replace("+", "localhost")).Port : 5000;

public partial class Program;
