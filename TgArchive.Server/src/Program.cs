/*
 * Builds the local web server: Kestrel listens only on the loopback address, the container
 * registers the archive's services, the host database is initialized, and then the route groups
 * under /api and the SignalR hub are mapped before the app runs. Several concrete services are
 * registered once and then exposed again through an interface or as a hosted service by resolving
 * that same registration, so each of them is one object however it is asked for. Runtime,
 * collection, quota and download routes sit in a sub-group that stacks two extra error filters on
 * the shared UiProblemFilter.
 */
using TgArchive.Core;
using TgArchive.Infrastructure;
using TgArchive.Infrastructure.TdLib;
using TgArchive.Server;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Listen(System.Net.IPAddress.Loopback, ServerPort(builder.Configuration)));
builder.Services.AddSignalR();
builder.Services.AddSingleton<IRealtimeSink, SignalRRealtimeSink>();
builder.Services.AddSingleton<IAppPaths, AppPaths>();
builder.Services.AddSingleton(TimeProvider.System);
builder.Services.AddSingleton<IHostStore, HostStore>();
builder.Services.AddSingleton<ISecretStore, SecretStore>();
builder.Services.AddSingleton<IChangeNotifier, ChangeNotifier>();
builder.Services.AddSingleton<StoragePool>();
// The hosted service is resolved from the singleton, not built again, so the background pool and
// the one the routes receive are the same instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<StoragePool>());
builder.Services.AddSingleton<IStorageService, StorageService>();
builder.Services.AddSingleton<StorageDirectoryMigration>();
builder.Services.AddSingleton<ILocalFavoriteService, LocalFavoriteService>();
builder.Services.AddSingleton<PlaybackGridStore>();
builder.Services.AddSingleton<PlaybackVideoCatalog>();
builder.Services.AddSingleton<MembershipPlanCatalogService>();
// The name is the key under which IHttpClientFactory hands out a client with this primary handler.
builder.Services.AddHttpClient(MembershipPlanCatalogService.HttpClientName)
    .ConfigurePrimaryHttpMessageHandler(MembershipPlanCatalogService.CreateHttpHandler);
builder.Services.AddHttpClient(CredentialService.HttpClientName).ConfigurePrimaryHttpMessageHandler(CredentialService.CreateHttpHandler);
builder.Services.AddSingleton<CredentialService>();
// The interface maps onto the concrete singleton, so both names reach one credential service.
builder.Services.AddSingleton<ICredentialService>(services => services.GetRequiredService<CredentialService>());
builder.Services.AddSingleton<CredentialPresentation>();
builder.Services.AddHttpClient(MembershipCheckoutService.HttpClientName).ConfigurePrimaryHttpMessageHandler(MembershipCheckoutService.CreateHttpHandler);
builder.Services.AddSingleton<MembershipCheckoutService>();
builder.Services.AddSingleton<InteractionRefreshService>();
builder.Services.AddSingleton<IInteractionRefreshService>(services => services.GetRequiredService<InteractionRefreshService>());
// One InteractionRefreshService serves as concrete type, interface and hosted service.
builder.Services.AddHostedService(services => services.GetRequiredService<InteractionRefreshService>());
builder.Services.AddHostedService<ArchiveRuntimeStartupService>();
builder.Services.AddHostedService<ArchiveMaintenanceService>();
builder.Services.AddSingleton<ArchiveStoreFactory>();
builder.Services.AddSingleton<IArchiveStoreFactory>(sp => sp.GetRequiredService<ArchiveStoreFactory>());
builder.Services.AddSingleton<SearchIndexStore>();
builder.Services.AddSingleton<SearchIndexBuilder>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<SearchIndexBuilder>());
builder.Services.AddSingleton<SemanticSearchService>();
// The two search services point at each other: semantic search pages through the local search,
// and the local search reranks through the semantic one.
builder.Services.AddSingleton(sp =>
{
    var semantic = sp.GetRequiredService<SemanticSearchService>();
    // Built by hand because the local search needs the semantic instance and must then be handed
    // back to it.
    var search = new GlobalSearchService(sp.GetRequiredService<IAppPaths>(), sp.GetRequiredService<IHostStore>(), sp.GetRequiredService<SearchIndexStore>(), semantic);
    semantic.LocalSearch = search;
    return search;
});
// A consumer that takes only the interface still gets a semantic service with LocalSearch set.
builder.Services.AddSingleton<ISemanticSearchService>(sp =>
{
    // Resolving the local search first is what sets LocalSearch on the semantic service.
    sp.GetRequiredService<GlobalSearchService>();
    return sp.GetRequiredService<SemanticSearchService>();
});
// A plain named client keyed by the class name, with no custom handler.
builder.Services.AddHttpClient(nameof(SemanticSearchService));
builder.Services.AddSingleton<CollectionQuota>();
builder.Services.AddSingleton<ITdJsonGateway, TdJsonGateway>();
builder.Services.AddSingleton<ITelegramProxySettingsService, TelegramProxySettingsService>();
builder.Services.AddSingleton<TelegramRuntimeCoordinator>();
builder.Services.AddSingleton<ITelegramRuntimeCoordinator>(services => services.GetRequiredService<TelegramRuntimeCoordinator>());
builder.Services.AddSingleton<ISegmentDownloadTransport, TdLibSegmentDownloadTransport>();
builder.Services.AddSingleton<DownloadTrialQuota>();
builder.Services.AddSingleton<GridMedia>();
builder.Services.AddSingleton<GridPlaybackMeter>();
builder.Services.AddSingleton<GridShare>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<GridShare>());

// Hosted services start only when app.Run is called, so the initialization below finishes before
// any of them runs.
var app = builder.Build();
// The host database is created and stamped before anything else (the grid store, the storage
// scan) opens it.
await app.Services.GetRequiredService<IHostStore>().InitializeAsync();
// Every group mapped from api inherits UiProblemFilter.
var api = app.MapGroup("/api").AddEndpointFilter<UiProblemFilter>();
app.MapHub<ArchiveHub>("/hubs/archive");
ArchiveRoutes.Map(api);
CredentialRoutes.Map(api);
api.MapPromotions();
WebsiteBrowserRoutes.Map(app, api);
StorageRoutes.Map(api);
// An empty prefix keeps the same /api paths while adding ArchiveRoutes.HandleErrors and
// TelegramRuntimeRoutes.HandleRefusals to these four route sets only.
var runtimeApi = api.MapGroup("").AddEndpointFilter(ArchiveRoutes.HandleErrors).AddEndpointFilter(TelegramRuntimeRoutes.HandleRefusals);
CollectionQuotaRoutes.Map(runtimeApi);
TelegramRuntimeRoutes.Map(runtimeApi);
CollectionRoutes.Map(runtimeApi);
MediaDownloadRoutes.Map(runtimeApi);
// Grid and interaction refresh routes sit on api directly, outside the runtime filters.
GridRoutes.Map(api);
InteractionRefreshRoutes.Map(api);
app.Run();

// The port comes from --urls (or ASPNETCORE_URLS); the host itself is always 127.0.0.1.
static int ServerPort(IConfiguration configuration) =>
    configuration["urls"] is { Length: > 0 } urls ? new Uri(urls.Split(';')[0].Replace("*", "localhost").Replace("+", "localhost")).Port : 5000;

public partial class Program;
