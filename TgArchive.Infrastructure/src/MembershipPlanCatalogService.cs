/*
 * Loads the membership plan catalog from a configured website under a three-second deadline, a 64
 * KiB size cap and strict JSON checks. If the request, size or parse fails, it returns a plan list
 * embedded in the assembly instead. GetAsync builds the address, streams the body into memory and
 * validates it with the same ParsePlans used for the embedded list. It then swaps each fetched
 * plan's features for the embedded ones. The embedded list is parsed once and shared, and each
 * result records whether it came from the website or the bundled copy.
 */
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using TgArchive.Core;

namespace TgArchive.Infrastructure;

public sealed class MembershipPlanCatalogService(IHttpClientFactory httpClientFactory, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    public const string HttpClientName = "MembershipPlanCatalog";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);
    private const int MaximumBytes = 64 * 1024;
    private const string BundledResource = "TgArchive.Infrastructure.Resources.MembershipPlans.json";
    private const string FallbackNotice = "官网套餐目录暂不可用，当前显示软件内置套餐，内容可能不是最新。";
    private static readonly Lazy<IReadOnlyList<MembershipPlan>> BundledPlans = new(ReadBundledPlans);

    /// <summary>
    /// With redirects off, a 3xx reply is returned as is, does not count as a success status, and
    /// so yields the bundled catalog.
    /// </summary>
    public static HttpClientHandler CreateHttpHandler() => new() { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false };

    public async Task<MembershipPlanCatalog> GetAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var uri = GetCatalogUri();
            // Linking to the caller's token lets the timeout cancel the request while the catch
            // filter below can still tell a timeout, which falls back, from caller cancellation,
            // which propagates.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(RequestTimeout);
            using var client = httpClientFactory.CreateClient(HttpClientName);
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            // A declared Content-Length over the cap is rejected before reading; a body with no
            // declared length is still bounded by the loop below.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength is > MaximumBytes)
                return Fallback();
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            using var bytes = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var read = await stream.ReadAsync(buffer, deadline.Token);
                if (read == 0) break;
                // Counts bytes as they arrive, so 63,000 buffered plus a 4,096-byte read gives
                // 67,096, above 65,536, and the bundled catalog is returned.
                if (bytes.Length + read > MaximumBytes) return Fallback();
                bytes.Write(buffer, 0, read);
            }
            // Feature text is never taken from the website: a fetched plan gets the features of
            // the bundled plan with the same product code, matched ignoring case, or an empty list
            // when none matches.
            var ownPlans = BundledPlans.Value.ToDictionary(plan => plan.ProductCode, StringComparer.OrdinalIgnoreCase);
            var plans = ParsePlans(bytes.ToArray())
                .Select(plan => ownPlans.TryGetValue(plan.ProductCode, out var own)
                    ? plan with { Features = own.Features }
                    : plan with { Features = [] })
                .ToList();
            return new MembershipPlanCatalog("website", plans);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return Fallback(); }
        catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException or JsonException or ArgumentException)
        { return Fallback(); }
    }

    private Uri GetCatalogUri()
    {
        var baseUrl = (configuration["CredentialService:BaseUrl"]
            ?? Environment.GetEnvironmentVariable("TG_CREDENTIAL_SERVICE_BASE_URL")
            ?? "https://test.plans.example").Trim();
        // Accepts only https, or plain http to a loopback host, with no user info; the
        // ArgumentException is caught in GetAsync and yields the bundled catalog.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("https" or "http")
            || (uri.Scheme == "http" && !uri.IsLoopback)
            || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("网站地址无效。");
        // The leading slash makes the path absolute, so any path in the base address is dropped
        // and only its scheme, host and port are kept.
        return new Uri(uri, "/WebJson/price.json");
    }

    private static MembershipPlanCatalog Fallback() => new("bundled", BundledPlans.Value, FallbackNotice);

    private static IReadOnlyList<MembershipPlan> ReadBundledPlans()
    {
        using var stream = typeof(MembershipPlanCatalogService).Assembly.GetManifestResourceStream(BundledResource)
            ?? throw new InvalidOperationException("内置套餐目录缺失。");
        using var bytes = new MemoryStream();
        stream.CopyTo(bytes);
        return ParsePlans(bytes.ToArray());
    }

    private static IReadOnlyList<MembershipPlan> ParsePlans(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
        var root = document.RootElement;
        // Both sources must hold 1 to 20 plans; any violation throws InvalidDataException, which
        // GetAsync turns into the fallback.
        if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() is < 1 or > 20)
            throw new InvalidDataException("套餐目录格式无效。");
        var plans = new List<MembershipPlan>();
        var productCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in root.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("套餐条目无效。");
            var productCode = ReadText(item, "prod_code", 64);
            // Product codes are limited to ASCII letters, digits, hyphen and underscore, and must
            // be unique ignoring case, to match the case-insensitive lookup in GetAsync.
            if (productCode.Any(value => !char.IsAsciiLetterOrDigit(value) && value is not ('-' or '_')) || !productCodes.Add(productCode))
                throw new InvalidDataException("套餐编号无效。");
            // A features array of at most 30 entries is required even in website data, whose
            // features GetAsync later replaces.
            if (!item.TryGetProperty("features", out var featureElements) || featureElements.ValueKind != JsonValueKind.Array || featureElements.GetArrayLength() > 30)
                throw new InvalidDataException("套餐权益格式无效。");
            var features = new List<MembershipPlanFeature>();
            foreach (var feature in featureElements.EnumerateArray())
            {
                if (feature.ValueKind != JsonValueKind.Object)
                    throw new InvalidDataException("套餐权益条目无效。");
                features.Add(new MembershipPlanFeature(ReadText(feature, "title", 500)));
            }
            plans.Add(new MembershipPlan(
                ReadText(item, "title", 100),
                ReadText(item, "price", 40),
                ReadText(item, "description", 300, true),
                productCode,
                ReadFlag(item, "active"),
                ReadFlag(item, "is_show", true),
                features.AsReadOnly()));
        }
        return plans.AsReadOnly();
    }

    private static string ReadText(JsonElement item, string name, int maximumLength, bool allowEmpty = false)
    {
        if (!item.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidDataException("套餐文字字段无效。");
        var result = value.GetString();
        // Rejects blank text unless allowEmpty is set, text over the limit, and any control
        // character other than tab, line feed and carriage return.
        if ((!allowEmpty && string.IsNullOrWhiteSpace(result)) || (result is not null && (result.Length > maximumLength || result.Any(value => char.IsControl(value) && value is not ('\t' or '\n' or '\r')))))
            throw new InvalidDataException("套餐文字超出限制。");
        return result!;
    }

    private static bool ReadFlag(JsonElement item, string name, bool defaultValue = false)
    {
        if (!item.TryGetProperty(name, out var value)) return defaultValue;
        return value.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => throw new InvalidDataException("套餐显示标记无效。") };
    }
}
