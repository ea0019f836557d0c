/*
 * Wraps JSON calls to one backend base URL. Each public method builds a path and usually a JSON
 * body, then passes them to SendAsync, which sends the request, throws on a non-success status and
 * parses the reply into a JsonObject. Empty replies, and replies whose top level isn't an object,
 * come back as an empty JsonObject. ScreenAppInfoAsync also copies its payload into the query
 * string through BuildAppInfoQuery, which flattens one level of nested objects into key[sub]=value
 * pairs.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using LorraVex.Player.Core;

namespace LorraVex.Player.Core.Services;

public sealed class ApiClient
{
    /// <summary>
    /// Shared by all instances and used only to serialize request bodies.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public ApiClient(string baseUrl, HttpMessageHandler? handler = null)
    {
        // Trailing slashes are removed because every path begins with "/", so a base ending in
        // "/api/" plus "/verify-screen" yields "/api/verify-screen" with a single slash.
        _baseUrl = baseUrl.TrimEnd('/');
        // A caller-supplied handler replaces the default transport, for example to intercept
        // requests.
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // Requests that exceed 15 seconds fail with a TaskCanceledException.
        _http.Timeout = TimeSpan.FromSeconds(15);
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }

    /// <summary>
    /// The code is escaped because it forms a path segment, so "a/b" becomes "a%2Fb" and doesn't
    /// add a segment.
    /// </summary>
    public Task<JsonObject> ViewScreenAsync(string code, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Get, $"/view-screen/{Uri.EscapeDataString(code)}", null, cancellationToken);

    public Task<JsonObject> VerifyScreenAsync(string code, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "/verify-screen", new JsonObject { ["code"] = code }, cancellationToken);

    public Task<JsonObject> ExistingScreenAsync(string code, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "/existing-screen", new JsonObject { ["code"] = code }, cancellationToken);

    public Task<JsonObject> CheckContentAsync(string code, int? count, CancellationToken cancellationToken)
    {
        var payload = new JsonObject { ["code"] = code };
        // count is added only when supplied, so the body omits the key instead of sending null.
        if (count.HasValue)
        {
            payload["count"] = count.Value;
        }

        return SendAsync(HttpMethod.Post, $"/check-content/{Uri.EscapeDataString(code)}", payload, cancellationToken);
    }

    /// <summary>
    /// The code is sent in both the query string and the JSON body.
    /// </summary>
    public Task<JsonObject> ScreenActiveAsync(string code, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, $"/screen-active?code={Uri.EscapeDataString(code)}", new JsonObject { ["code"] = code }, cancellationToken);

    public Task<JsonObject> ScreenInactiveAsync(string code, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, $"/screen-inactive?code={Uri.EscapeDataString(code)}", new JsonObject { ["code"] = code }, cancellationToken);

    public Task<JsonObject> ScreenAppInfoAsync(JsonObject payload, CancellationToken cancellationToken)
    {
        // The same payload becomes both the query string and the body.
        var query = BuildAppInfoQuery(payload);
        return SendAsync(HttpMethod.Post, $"/screen-app-info{query}", payload, cancellationToken);
    }

    public Task<JsonObject> BulkUpdateStatsAsync(JsonArray impressions, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "/update-bulk-stats", new JsonObject { ["impressions"] = impressions }, cancellationToken);

    public Task<JsonObject> UpdateStatsAsync(JsonObject impression, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "/update-stats", impression, cancellationToken);

    public Task<JsonObject> QuestionAnswerAsync(string code, string question, string answer, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, $"/question-answer/{Uri.EscapeDataString(code)}", new JsonObject { ["question"] = question, ["answer"] = answer }, cancellationToken);

    public Task<JsonObject> NewsDataAsync(string region, CancellationToken cancellationToken)
        => SendAsync(HttpMethod.Post, "/news-data", new JsonObject { ["region"] = region }, cancellationToken);

    private async Task<JsonObject> SendAsync(HttpMethod method, string path, JsonObject? payload, CancellationToken cancellationToken)
    {
        // The path arrives already escaped by the caller and is appended directly to the base.
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        if (payload is not null)
        {
            request.Content = JsonContent.Create(payload, options: JsonOptions);
        }

        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A non-2xx status throws HttpRequestException before the body is read.
        response.EnsureSuccessStatusCode();
        var raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [];
        }

        // A top-level array or scalar gives an empty object, while text that isn't valid JSON
        // makes Parse throw.
        return JsonNode.Parse(raw) as JsonObject ?? [];
    }

    private static string BuildAppInfoQuery(JsonObject payload)
    {
        var pairs = new List<string>();
        // Only one level of nesting is flattened; objects deeper than that are written as JSON
        // text by ValueText.
        foreach (var (key, value) in payload)
        {
            if (value is JsonObject nested)
            {
                foreach (var (nestedKey, nestedValue) in nested)
                {
                    // The bracketed key is escaped as a whole, so {"device":{"os":"win"}} yields
                    // device%5Bos%5D=win.
                    pairs.Add($"{Uri.EscapeDataString($"{key}[{nestedKey}]")}={Uri.EscapeDataString(ValueText(nestedValue))}");
                }
                continue;
            }

            pairs.Add($"{Uri.EscapeDataString(key)}={Uri.EscapeDataString(ValueText(value))}");
        }

        // An empty payload adds no "?" at all.
        return pairs.Count == 0 ? "" : $"?{string.Join("&", pairs)}";
    }

    private static string ValueText(JsonNode? node)
    {
        if (node is null)
        {
            return "";
        }

        // String values are returned without JSON quotes.
        if (node is JsonValue value && value.TryGetValue<string>(out var text))
        {
            return text;
        }

        // Numbers and booleans come out as literals such as 5 or true; arrays and objects come out
        // as JSON text, with any leading or trailing quote trimmed.
        return node.ToJsonString().Trim('"');
    }
}
