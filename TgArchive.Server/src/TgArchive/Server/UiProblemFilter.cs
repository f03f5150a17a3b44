/*
 * Adds localization keys to error responses. When the type loads, it reads an embedded JSON map of
 * message names to texts. Texts without placeholders become exact lookups, and texts with
 * placeholders become anchored regexes that capture the placeholder values. The endpoint filter
 * rewrites results with status 400 or above whose value carries an "error" entry or property,
 * passing them through Describe. Describe adds messageKey, and for templates also messageArgs,
 * when the error string matches one of the loaded texts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TgArchive.Server;

internal sealed record SegmentDownloadStartRequest(int? Segments);

internal sealed record SegmentDownloadRequest(int Segments);

internal sealed class UiProblemFilter : IEndpointFilter
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private static readonly Dictionary<string, string> Exact =
        new(StringComparer.Ordinal);
    private static readonly List<Template> Templates = [];

    private sealed record Template(string Key, System.Text.RegularExpressions.Regex Pattern, string[] Names);

    static UiProblemFilter()
    {
        using var stream = typeof(UiProblemFilter).Assembly
            .GetManifestResourceStream("TgArchive.UiMessages.json")!;
        var messages = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        var placeholder = new System.Text.RegularExpressions.Regex(
            @"\{([a-zA-Z_]\w*)\}",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        foreach (var (name, text) in messages)
        {
            var key = $"server.{name}";
            var matches = placeholder.Matches(text);
            if (matches.Count == 0)
            {
                // If two names share the same text, the first name read keeps it.
                Exact.TryAdd(text, key);
            }
            else if (placeholder.Replace(text, string.Empty).Trim().Length >= 4)
            {
                // Splitting with a capturing group alternates literal text with placeholder names.
                // For example, "Took {n} s" gives ["Took ", "n", " s"], so even indices are
                // escaped and odd indices become lazy groups.
                var parts = placeholder.Split(text);
                var expression = string.Concat(
                    parts.Select((part, i) =>
                        i % 2 == 0 ? System.Text.RegularExpressions.Regex.Escape(part) : "(.*?)"));
                Templates.Add(new(
                    key,
                    new(@"\A" + expression + @"\z",
                        System.Text.RegularExpressions.RegexOptions.Singleline |
                        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                        System.Text.RegularExpressions.RegexOptions.NonBacktracking),
                    matches.Select(x => x.Groups[1].Value).ToArray()));
            }
        }
    }

    internal static JsonObject Describe(object payload)
    {
        var node = JsonSerializer.SerializeToNode(payload, Web)!.AsObject();
        // The payload is returned unchanged if it already has a key, its error is not a string, or
        // the error is longer than 4096 characters.
        if (node["messageKey"] is not null ||
            node["error"] is not JsonValue { } error ||
            !error.TryGetValue<string>(out var text) ||
            text.Length > 4_096)
        {
            return node;
        }

        if (Exact.TryGetValue(text, out var key))
        {
            node["messageKey"] = key;
            return node;
        }

        // Templates are tried in load order and the first match wins. Capture group i+1 fills
        // argument Names[i].
        foreach (var candidate in Templates)
        {
            if (candidate.Pattern.Match(text) is not { Success: true } match)
            {
                continue;
            }

            var args = new JsonObject();
            for (var i = 0; i < candidate.Names.Length; i++)
            {
                args[candidate.Names[i]] = match.Groups[i + 1].Value;
            }
            node["messageKey"] = candidate.Key;
            node["messageArgs"] = args;
            break;
        }
        return node;
    }

    public async ValueTask<object?> InvokeAsync(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        var result = await next(context);
        if (result is IStatusCodeHttpResult { StatusCode: >= 400 } status &&
            result is IValueHttpResult { Value: { } value })
        {
            // A dictionary must contain the key "error" exactly, while the property lookup below
            // ignores case, so a property named Error also qualifies.
            var hasError = value is System.Collections.IDictionary dictionary &&
                dictionary.Contains("error");
            if (hasError || value.GetType().GetProperty(
                    "error",
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.IgnoreCase) is not null)
            {
                // Web serializer defaults camel-case property names, so Describe sees Error as
                // "error". The original status code is kept.
                return TypedResults.Json(Describe(value), statusCode: status.StatusCode);
            }
        }
        return result;
    }
}
