using System.Net;
using System.Net.Http.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Api.Desktop;

/// <summary>
/// Reaches the app's node hub over loopback HTTP, serving its node list from a short-lived cache.
/// </summary>
public sealed class HttpNodeGateway : INodeGateway
{
    /// <summary>How long a listing of nodes is served without asking the hub again.</summary>
    private static readonly TimeSpan CacheFor = TimeSpan.FromSeconds(3);

    private HttpClient _http;

    private ILogger<HttpNodeGateway> _logger;

    private TimeProvider _time;

    private IReadOnlyList<NodeInfo> _cached;

    private DateTimeOffset _cachedAt;

    public HttpNodeGateway(HttpClient http, ILogger<HttpNodeGateway> logger, TimeProvider time)
    {
        _http = http;
        _logger = logger;
        _time = time;
        _cached = [];
        _cachedAt = DateTimeOffset.MinValue;
    }

    /// <summary>Enabled is on; the composition root swaps in <see cref="T:AgentPlatform.Api.Desktop.NoNodeGateway" /> when it isn't.</summary>
    public bool Enabled => true;

    /// <summary>
    /// The gateway if the app's node hub is configured and reachable, otherwise one that offers nothing.
    /// The address has to be loopback: a hub that told the API where to go would be picking what
    /// gets run, and the whole point is that the API never gets to.
    /// </summary>
    public static INodeGateway Create(IConfiguration configuration, ILoggerFactory loggers, TimeProvider time)
    {
        string gateway = configuration["AgentPlatform:Nodes:Gateway"];
        string secret = configuration["AgentPlatform:Nodes:Token"];
        // Only a literal loopback IP over plain http passes; a hostname such as localhost fails
        // IPAddress.TryParse and gets the gateway that offers nothing.
        if (string.IsNullOrWhiteSpace(gateway)
            || string.IsNullOrWhiteSpace(secret)
            || !Uri.TryCreate(gateway, UriKind.Absolute, out Uri uri)
            || uri.Scheme != Uri.UriSchemeHttp
            || !IPAddress.TryParse(uri.Host, out IPAddress address)
            || !IPAddress.IsLoopback(address))
        {
            return new NoNodeGateway();
        }

        HttpClient http = new()
        {
            BaseAddress = uri,
            Timeout = TimeSpan.FromSeconds(120),
        };
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", secret);
        return new HttpNodeGateway(http, loggers.CreateLogger<HttpNodeGateway>(), time);
    }

    /// <summary>Lists the app's nodes, served from a glimpse taken a few seconds ago when one is fresh.</summary>
    public async Task<IReadOnlyList<NodeInfo>> NodesAsync(CancellationToken ct)
    {
        DateTimeOffset now = _time.GetUtcNow();
        // A listing is served without asking the hub while it is under three seconds old; with
        // _cachedAt at MinValue the first call always asks.
        if (now - _cachedAt < CacheFor)
        {
            return _cached;
        }

        // Two callers arriving together past the three seconds may both ask the hub; the later
        // answer simply overwrites the earlier one.
        try
        {
            var nodes = await _http.GetFromJsonAsync<List<NodeInfo>>("/nodes", ct).ConfigureAwait(false);
            // A JSON null body counts as an empty listing and is cached like any other answer.
            _cached = nodes ?? [];
            // The clock is read again after the await, so the three seconds count from when the
            // answer arrived rather than from when it was asked for.
            _cachedAt = _time.GetUtcNow();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // The answer the caller got last time goes on standing: a node momentarily unreadable
            // shouldn't be a menu that says there are none.
            _logger.LogWarning(ex, "The node hub didn't list its nodes");
        }

        return _cached;
    }

    /// <summary>Starts a run under a node, or says why it couldn't without ever taking the API down.</summary>
    public async Task<Result<string>> StartAsync(string node, string collective, string module, string goal, CancellationToken ct)
    {
        try
        {
            var body = new { collective, module, goal };
            using HttpResponseMessage response = await _http.PostAsJsonAsync(
                "/nodes/" + Uri.EscapeDataString(node) + "/runs", body, ct).ConfigureAwait(false);
            // The body is read before the status is checked so that a failing answer can still
            // carry the hub's own error text.
            var answer = await response.Content.ReadFromJsonAsync<GatewayAnswer>(ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode && !string.IsNullOrEmpty(answer?.RunId))
            {
                return Result<string>.Success(answer.RunId);
            }

            // With no error text, the status code is relayed instead, e.g. "the node hub answered
            // 503".
            string reason = answer?.Error ?? $"the node hub answered {(int)response.StatusCode}";
            return Result<string>.Failure("node.unavailable", reason);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            return Result<string>.Failure("node.unavailable", "the app's node hub didn't answer: " + ex.Message);
        }
    }

    /// <summary>
    /// Asks how a run is going, letting the hub hold the question open for a while.
    /// </summary>
    public async Task<NodeRunState> PollAsync(string runId, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(
                "/runs/" + Uri.EscapeDataString(runId) + "?wait=15", ct).ConfigureAwait(false);
            // Only a 404 is treated as final; other failing statuses fall through and are read as
            // a state.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // The hub no longer knows the run, so it will never be spoken for: answered
                // definitively, a run stuck on "running" gets its answer.
                return new NodeRunState("failed", "the node hub no longer knows this run (the app may have restarted)", string.Empty);
            }

            var state = await response.Content.ReadFromJsonAsync<NodeRunState>(ct).ConfigureAwait(false);
            // An empty or null body is read as still running, so the caller keeps polling.
            return state ?? new NodeRunState("running", string.Empty, string.Empty);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // A cancel from the caller is passed on; a timeout or a failing hub becomes "unknown"
            // instead.
            if (ct.IsCancellationRequested)
            {
                throw;
            }

            _logger.LogWarning(ex, "The node hub didn't say how run {RunId} is going", runId);
            // "unknown" rather than "failed", so one missed poll never ends a run that may still
            // be going.
            return new NodeRunState("unknown", string.Empty, string.Empty);
        }
    }

    /// <summary>Asks the hub to cancel a run; a hub that doesn't answer is only logged.</summary>
    public async Task CancelAsync(string runId, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.PostAsync("/runs/" + Uri.EscapeDataString(runId) + "/cancel", content: null, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning(ex, "The node hub didn't take the cancel of run {RunId}", runId);
        }
    }

    private sealed record GatewayAnswer(string RunId, string Error);
}
