namespace AgentPlatform.ModelRuntime.Adapters;

/// <summary>HTTP sending shared by the model clients.</summary>
public static class ModelHttp
{
    const int MaxAttempts = 3;
    static readonly TimeSpan FirstDelay = TimeSpan.FromMilliseconds(200);
    // A longer Retry-After is cut short: the caller's failover handles a provider that stays busy.
    static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Sends a fresh request from <paramref name="newRequest"/> up to three times, retrying
    /// transport failures (no status code) and retryable statuses (408, 425, 429, 5xx) after a
    /// short backoff or the server's Retry-After. The last response is returned even when it is
    /// not a success, so the caller can read its body; the last transport failure is rethrown.
    /// </summary>
    public static async Task<HttpResponseMessage> SendWithRetriesAsync(
        HttpClient http,
        Func<HttpRequestMessage> newRequest,
        CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            // A request message can be sent only once, so every attempt builds its own.
            using var request = newRequest();
            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, ct).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.StatusCode is null && attempt < MaxAttempts)
            {
                await Task.Delay(Backoff(attempt), ct).ConfigureAwait(false);
                continue;
            }

            if (response.IsSuccessStatusCode
                || attempt == MaxAttempts
                || !RoutingStructuredModelClient.IsRetryableStatus(response.StatusCode))
            {
                return response;
            }

            var delay = RetryAfter(response) ?? Backoff(attempt);
            response.Dispose();
            await Task.Delay(delay, ct).ConfigureAwait(false);
        }
    }

    /// <summary>200 ms, then 400 ms.</summary>
    static TimeSpan Backoff(int attempt) => FirstDelay * Math.Pow(2, attempt - 1);

    static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        var delay = header?.Delta ?? (header?.Date is { } date ? date - DateTimeOffset.UtcNow : null);
        return delay is { } d ? TimeSpan.FromTicks(Math.Clamp(d.Ticks, 0, MaxDelay.Ticks)) : null;
    }
}
