using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Tools.Mcp;

namespace AgentPlatform.Infrastructure.Mcp;

/// <summary>
/// MCP transport for the Streamable HTTP carrier (2025-06-18): one POST per message, the
/// answer as one JSON object or an <c>text/event-stream</c>, a session issued at
/// initialization and carried thereafter, the negotiated protocol version echoed on every
/// request after the handshake. A session the server no longer recognises comes back as
/// <see cref="McpSessionExpiredException"/>.
///
/// Deliberately free of servers, of vendors, and of auth schemes: authentication reaches the
/// transport only as opaque headers.
/// </summary>
public sealed class StreamableHttpMcpTransport : IMcpTransport
{
    /// <summary>Caller headers that must not shadow the protocol ones the transport owns.</summary>
    private static readonly HashSet<string> ProtocolHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Content-Type",
        "Accept",
        "Mcp-Session-Id",
        "MCP-Protocol-Version",
    };

    private readonly HttpClient _httpClient;
    /// <summary>
    /// Filtered at construction so a caller cannot replace the content type, accept list, session
    /// or protocol version the transport manages.
    /// </summary>
    private readonly KeyValuePair<string, string>[] _headers;
    private long _id;
    private int _generation;
    private volatile string? _session;
    private volatile string? _version;

    /// <summary>The HTTP client is the host's, untouched: this transport adds protocol headers
    /// per request and owns no fallback.</summary>
    public StreamableHttpMcpTransport(HttpClient httpClient, IReadOnlyDictionary<string, string>? headers = null)
    {
        _httpClient = httpClient;
        _headers = (headers ?? new Dictionary<string, string>())
            .Where(h => !ProtocolHeaders.Contains(h.Key))
            .ToArray();
        // Starts at 1 and only ever grows, one step per expired session.
        _generation = 1;
    }

    /// <summary>Advanced when a dead session forces a new handshake.</summary>
    public int Generation => Volatile.Read(ref _generation);

    public async Task<JsonElement> InvokeAsync(string method, JsonNode? parameters, CancellationToken cancellationToken)
    {
        // Interlocked because, unlike the stdio transport, calls here are not serialized and may
        // run concurrently.
        var id = Interlocked.Increment(ref _id);
        var response = await SendAsync(JsonRpcMessage.Create(id, method, parameters), cancellationToken)
            .ConfigureAwait(false);
        try
        {
            JsonElement answer;
            if (string.Equals(response.Content.Headers.ContentType?.MediaType, "text/event-stream",
                    StringComparison.OrdinalIgnoreCase))
                answer = await ReadEventStreamAsync(
                    await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false),
                    id, cancellationToken).ConfigureAwait(false);
            else
            {
                var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                // A body of only whitespace bytes (space, LF, CR, tab), including an empty one,
                // reads as an empty object instead of failing to parse.
                answer = body.All(b => b is 0x20 or 0x0A or 0x0D or 0x09)
                    ? Empty()
                    : JsonDocument.Parse(body).RootElement.Clone();
            }

            if (answer.ValueKind == JsonValueKind.Object
                && answer.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
                throw new McpException(
                    error.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.Number
                        ? code.GetInt32()
                        : -1,
                    error.TryGetProperty("message", out var text) ? text.GetString() ?? "unknown" : "unknown");

            var result = answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("result", out var r)
                         && r.ValueKind == JsonValueKind.Object
                ? r.Clone()
                : Empty();

            // Only the initialize answer sets the version; a result without a string
            // protocolVersion leaves the earlier value in place.
            if (method == "initialize" && result.TryGetProperty("protocolVersion", out var adopted)
                && adopted.ValueKind == JsonValueKind.String)
                _version = adopted.GetString(); // echoed on every later request
            return result;
        }
        finally
        {
            // The response was read with ResponseHeadersRead, so disposing it releases the
            // connection only once the body has been consumed.
            response?.Dispose();
        }
    }

    /// <summary>A notification's answer is HTTP 202 with no body — nothing to read.</summary>
    public async Task NotifyAsync(string method, JsonNode? parameters, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(JsonRpcMessage.Create(null, method, parameters), cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendAsync(JsonObject payload, CancellationToken cancellationToken)
    {
        // Request (not a convenience verb) so caller headers can be applied per request — a
        // bearer token must never become client state.
        var request = new HttpRequestMessage(HttpMethod.Post, "");
        try
        {
            request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));
            foreach (var (name, value) in _headers)
                if (!request.Headers.TryAddWithoutValidation(name, value))
                    request.Content.Headers.TryAddWithoutValidation(name, value);

            // Captured into locals once, so the header and the expiry check below use the same
            // value even if another call changes the field meanwhile.
            var session = _session;
            if (session is not null)
                request.Headers.TryAddWithoutValidation("Mcp-Session-Id", session);
            var version = _version;
            if (version is not null)
                request.Headers.TryAddWithoutValidation("MCP-Protocol-Version", version);

            var response = await _httpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A 404 means expiry only when a session was sent; without one it falls through to the
            // generic HTTP error below.
            if (response.StatusCode == HttpStatusCode.NotFound && session is not null)
            {
                // The server forgot the session: forget it too, unless a concurrent call has already
                // established a new one.
                response.Dispose();
                if (ReferenceEquals(Interlocked.CompareExchange(ref _session, null, session), session))
                {
                    _version = null;
                    // Clearing session and version before bumping the generation makes the next
                    // call start a fresh handshake without stale headers.
                    Interlocked.Increment(ref _generation);
                }
                throw new McpSessionExpiredException();
            }

            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                response.Dispose();
                throw new McpException(-32000, $"the MCP server answered HTTP {status}");
            }

            // Only the first value is considered; an empty or non-printable id is ignored and the
            // previous session kept.
            if (response.Headers.TryGetValues("Mcp-Session-Id", out var issued))
            {
                var id = issued.FirstOrDefault();
                if (id is { Length: > 0 } && id.All(ch => ch is >= (char)0x21 and <= (char)0x7E))
                    _session = id; // visible ASCII only — anything else breaks the next header line
            }
            return response;
        }
        finally
        {
            request.Dispose();
        }
    }

    /// <summary>Reads one event stream until the terminal response for <paramref name="requestId"/>.</summary>
    private static async Task<JsonElement> ReadEventStreamAsync(Stream stream, long requestId, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8);
        var data = new List<string>();
        string? line;
        while ((line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)) is not null)
        {
            // A blank line ends an SSE event; the collected data lines are parsed, and events that
            // do not answer this request are discarded.
            if (line.Length == 0)
            {
                if (data.Count > 0)
                    if (Answer(data, requestId) is { } found)
                        return found;
                data.Clear();
                continue;
            }

            if (line.StartsWith(':'))
                continue; // an SSE comment

            // An SSE field line is `name:value`; only `data` carries the message.
            var colon = line.IndexOf(':');
            var name = colon < 0 ? line : line[..colon];
            // Per SSE, one leading space after the colon is stripped; a line with no colon is a
            // field name with an empty value.
            var value = colon < 0 ? "" : line[(colon + 1)..];
            if (name == "data")
                data.Add(value.StartsWith(' ') ? value[1..] : value);
        }

        // A final event with no blank line after it is still checked before the stream counts as
        // unanswered.
        if (data.Count > 0)
            if (Answer(data, requestId) is { } trailing)
                return trailing;
        throw new McpException(-32603, "the MCP server closed the event stream without answering");
    }

    /// <summary>The message carried by an SSE event, when it answers <paramref name="requestId"/>.</summary>
    private static JsonElement? Answer(List<string> data, long requestId)
    {
        try
        {
            // Multiple data lines of one event are joined with newlines, following SSE.
            using var document = JsonDocument.Parse(string.Join('\n', data));
            var message = document.RootElement;
            // Only a numeric id equal to the request, plus a result or error, counts;
            // notifications and server requests in the stream are skipped.
            return message.ValueKind == JsonValueKind.Object
                   && message.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number
                   && id.TryGetInt64(out var n) && n == requestId
                   && (message.TryGetProperty("result", out _) || message.TryGetProperty("error", out _))
                ? message.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonElement Empty() => JsonDocument.Parse("{}").RootElement.Clone();
}
