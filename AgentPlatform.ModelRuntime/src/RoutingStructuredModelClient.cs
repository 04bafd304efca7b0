using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.CircuitBreaker;
using Polly.Timeout;

namespace AgentPlatform.ModelRuntime;

/// <summary>
/// The logical model client every agent sees. It routes the request to a
/// model, renders the neutral prompt through that model's current adapter,
/// sends it through the provider client wrapped in a per-model resilience
/// pipeline (circuit breaker → timeout), and validates the response against
/// the platform's wire schema. An invalid response is repaired in a fresh
/// conversation.
/// </summary>
public sealed class RoutingStructuredModelClient : IStructuredModelClient
{
    private readonly IModelRouter _router;
    private readonly IModelProviderRegistry _providers;
    private readonly IAdapterRegistry _adapters;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RoutingStructuredModelClient> _logger;
    private readonly StructuredModelOptions _options;
    private readonly BiasResolver? _biasResolver;
    private readonly IRandomProvider _random;

    // One pipeline per model, created lazily.
    private readonly Dictionary<ModelId, ResiliencePipeline> _pipelines = [];
    private readonly Lock _pipelineLock = new();

    public RoutingStructuredModelClient(
        IModelRouter router,
        IModelProviderRegistry providers,
        IAdapterRegistry adapters,
        IServiceScopeFactory scopeFactory,
        TimeProvider timeProvider,
        IOptions<StructuredModelOptions> options,
        ILogger<RoutingStructuredModelClient> logger,
        BiasResolver? biasResolver = null,
        IRandomProvider? randomProvider = null)
    {
        _router = router;
        _providers = providers;
        _adapters = adapters;
        _scopeFactory = scopeFactory;
        _timeProvider = timeProvider;
        _logger = logger;
        _options = options.Value;
        _biasResolver = biasResolver;
        _random = randomProvider ?? new SystemRandomProvider();
    }

    public async Task<StructuredModelResponse<T>> GenerateAsync<T>(
        ModelRequest request,
        CancellationToken cancellationToken) where T : class
    {
        if (request.Placement == DataPlacement.LocalOnly)
        {
            return await GenerateLocalOnlyAsync<T>(request, cancellationToken).ConfigureAwait(false);
        }

        // Bias takes precedence over the router: a non-null bias means the
        // request has a numeric probability of central placement.
        var bias = _biasResolver?.Invoke(request.Role.Value ?? string.Empty);
        // A null bias, including when no resolver is registered, falls through to the router.
        if (bias is { } b)
        {
            return await GenerateWithBiasAsync<T>(b, request, cancellationToken).ConfigureAwait(false);
        }

        var descriptor = await _router.RouteAsync(request, cancellationToken).ConfigureAwait(false);

        try
        {
            return await GenerateWithModelAsync<T>(descriptor, request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (_options.EnableCentralFallback
            && descriptor.Placement == ModelPlacement.Local
            && IsTransient(exception, cancellationToken))
        {
            // Local inference failing degrades to a central model when one
            // is registered, instead of failing the task outright.
            var central = _providers.Descriptors.FirstOrDefault(d => d.Placement == ModelPlacement.Central);
            if (central is null)
            {
                throw;
            }

            _logger.LogWarning(
                exception,
                "Local model {ModelId} unavailable; falling back to central model {CentralId}.",
                descriptor.Id, central.Id);

            return await GenerateWithModelAsync<T>(central, request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Routes a <see cref="DataPlacement.LocalOnly"/> request so that it is
    /// only ever run on a non-central model, falling back across local
    /// candidates when one is transiently unavailable. A central model is
    /// never selected and the central fallback is never consulted.
    /// </summary>
    private async Task<StructuredModelResponse<T>> GenerateLocalOnlyAsync<T>(
        ModelRequest request,
        CancellationToken cancellationToken) where T : class
    {
        var routed = await _router.RouteAsync(request, cancellationToken).ConfigureAwait(false);

        // All local models, the routed one first so an explicit override or
        // routing preference still wins when that model is healthy.
        var candidates = _providers.Descriptors
            .Where(d => d.Placement != ModelPlacement.Central)
            .ToList();
        // A central routed model is dropped rather than put first. The candidate list then holds
        // only local models, and the routing preference applies only when it is local.
        if (routed.Placement != ModelPlacement.Central)
        {
            // Removing the routed model before reinserting it avoids trying the same model twice.
            candidates.RemoveAll(d => d.Id == routed.Id);
            candidates.Insert(0, routed);
        }

        if (candidates.Count == 0)
        {
            throw new DataPlacementException(
                "request is LocalOnly but no local model is registered; refusing to send it to a central model");
        }

        for (var i = 0; ; i++)
        {
            try
            {
                return await GenerateWithModelAsync<T>(candidates[i], request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (i + 1 < candidates.Count && IsTransient(exception, cancellationToken))
            {
                _logger.LogWarning(
                    exception,
                    "Local model {ModelId} unavailable for a LocalOnly request; trying local model {NextId}.",
                    candidates[i].Id, candidates[i + 1].Id);
            }
        }
    }

    /// <summary>
    /// Bias-driven router: maps a numeric central-placement probability to a
    /// single launch decision. The endpoints are deterministic — bias 0
    /// always launches locally, bias 100 always launches centrally. Middle
    /// values draw from <see cref="IRandomProvider"/>.
    /// </summary>
    private async Task<StructuredModelResponse<T>> GenerateWithBiasAsync<T>(
        int bias,
        ModelRequest request,
        CancellationToken cancellationToken) where T : class
    {
        // Bias 0 always goes local and bias 100 always central. A middle value such as 30 draws
        // NextDouble() * 100 in [0, 100), so draws below 30 go central, about 30% of requests.
        var primaryPlacement = bias switch
        {
            <= 0 => ModelPlacement.Local,
            >= 100 => ModelPlacement.Central,
            _ => (_random.NextDouble() * 100) < bias ? ModelPlacement.Central : ModelPlacement.Local,
        };

        var primary = _providers.Descriptors.FirstOrDefault(d => d.Placement == primaryPlacement);
        if (primary is null)
        {
            throw new InvalidOperationException(
                $"Bias {bias} for role '{request.Role.Value}' selects the {primaryPlacement} tier, " +
                $"but no model with placement {primaryPlacement} is registered.");
        }

        try
        {
            return await GenerateWithModelAsync<T>(primary, request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (bias is > 0 and < 100 && IsTransient(exception, cancellationToken))
        {
            // At fractional biases an unavailable tier degrades to the other
            // one rather than failing.
            var fallbackPlacement = primaryPlacement == ModelPlacement.Local
                ? ModelPlacement.Central
                : ModelPlacement.Local;
            var fallback = _providers.Descriptors.FirstOrDefault(d => d.Placement == fallbackPlacement);
            if (fallback is null)
            {
                throw;
            }

            _logger.LogWarning(
                exception,
                "Bias-selected primary model {ModelId} ({Placement}) unavailable; falling back to {FallbackId}.",
                primary.Id, primaryPlacement, fallback.Id);

            return await GenerateWithModelAsync<T>(fallback, request, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Failures worth failing over on: transport trouble, retryable HTTP
    /// statuses, open circuits, timeouts and context-window overflows.
    /// Caller cancellation is never transient.
    /// </summary>
    private static bool IsTransient(Exception ex, CancellationToken callerToken) => ex switch
    {
        HttpRequestException h => h.StatusCode is not { } status || IsRetryableStatus(status),
        BrokenCircuitException or TimeoutRejectedException or ContextOverflowException => true,
        OperationCanceledException => !callerToken.IsCancellationRequested,
        _ => false,
    };

    /// <summary>
    /// Retryable HTTP statuses — any 5xx, request timeout (408), too early
    /// (425) and too many requests (429). Everything else is a client error
    /// that no amount of failover will fix.
    /// </summary>
    public static bool IsRetryableStatus(HttpStatusCode status)
    {
        var code = (int)status;
        return code is >= 500 and <= 599 or 408 or 425 or 429;
    }

    /// <summary>
    /// The core generate-and-validate loop for one model, wrapped in that
    /// model's resilience pipeline.
    /// </summary>
    private async Task<StructuredModelResponse<T>> GenerateWithModelAsync<T>(
        ModelDescriptor descriptor,
        ModelRequest request,
        CancellationToken cancellationToken) where T : class
    {
        // GenerateLocalOnlyAsync already keeps central models out, but this check also covers
        // every other path into this method.
        if (request.Placement == DataPlacement.LocalOnly && descriptor.Placement == ModelPlacement.Central)
        {
            // Defense in depth: a LocalOnly request must never reach a Central model.
            throw new DataPlacementException(
                $"model '{descriptor.Id}' is central; this request's data is LocalOnly");
        }

        if (!_providers.TryGet(descriptor.Id, out var client))
        {
            throw new InvalidOperationException($"No provider client registered for model '{descriptor.Id}'.");
        }

        var adapter = await _adapters.ResolveAsync(request.Role, descriptor.Id, cancellationToken).ConfigureAwait(false);
        // Whatever schema the renderer produced is replaced with the platform schema for T.
        var basePrompt = PromptRenderer.Render(request, adapter?.Id) with
        {
            // The platform layer owns its wire schemas; models never choose them.
            SchemaJson = PlatformSchemas.For<T>(),
        };

        var pipeline = GetPipeline(descriptor.Id);
        var inputTokens = 0;
        var outputTokens = 0;
        var started = _timeProvider.GetTimestamp();
        string? lastFailure = null;

        // With MaxSchemaRetries = 2 the model gets up to 3 attempts: the first one and two
        // repairs.
        for (var attempt = 0; attempt <= _options.MaxSchemaRetries; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // On a repair attempt, carry the failure forward in a fresh
            // conversation instead of mutating the prior one.
            var attemptPrompt = lastFailure is null
                ? basePrompt
                : basePrompt with
                {
                    User = $"{basePrompt.User}\n\nYour previous output failed schema validation: {lastFailure}\nReturn corrected JSON only.",
                };

            // Pre-flight context-window check. Skipped when the descriptor
            // does not declare a window (MaxContextTokens == 0).
            var estimatedRequestTokens = ContextOverflowException.EstimateRequestTokens(attemptPrompt);
            // The estimate is taken on attemptPrompt, so a repair prompt that has grown past the
            // window throws even if the first prompt fit.
            if (descriptor.MaxContextTokens > 0 && estimatedRequestTokens > descriptor.MaxContextTokens)
            {
                throw new ContextOverflowException(descriptor.Id, estimatedRequestTokens, descriptor.MaxContextTokens);
            }

            // Each attempt goes through the breaker and timeout separately. A schema failure still
            // counts as a successful call to the breaker, because only exceptions are handled.
            var completion = await pipeline.ExecuteAsync(
                async ct => await client.CompleteAsync(attemptPrompt, ct).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);

            // Tokens add up across all attempts, so the recorded usage includes the cost of failed
            // repair attempts.
            inputTokens += completion.InputTokens;
            outputTokens += completion.OutputTokens;

            var parsed = StructuredOutputParser.Parse<T>(completion.Text);
            if (parsed.IsSuccess)
            {
                var usage = new ModelUsage(
                    descriptor.Id,
                    adapter?.Id,
                    inputTokens,
                    outputTokens,
                    _timeProvider.GetElapsedTime(started),
                    attempt);

                // The recorder is resolved from a new scope for each success, so this long-lived
                // client never holds a scoped recorder. The scope is disposed once recording
                // finishes.
                await using (var scope = _scopeFactory.CreateAsyncScope())
                {
                    await scope.ServiceProvider.GetRequiredService<IModelUsageRecorder>()
                        .RecordAsync(request.TaskId, request.AgentId, usage, cancellationToken)
                        .ConfigureAwait(false);
                }

                // A successful parse is taken to carry a non-null value.
                return new StructuredModelResponse<T>(parsed.Value!, usage);
            }

            // Only the most recent validation error goes into the next repair prompt. Earlier
            // errors are not carried forward.
            lastFailure = parsed.Error!.Message;
            _logger.LogWarning(
                "Model {ModelId} output failed schema {Schema} (attempt {Attempt}): {Error}",
                descriptor.Id, request.SchemaName, attempt + 1, lastFailure);
        }

        // This is reached only after every attempt has failed validation. Transport failures and
        // cancellation throw from inside the loop instead.
        throw new SchemaValidationException(request.SchemaName, lastFailure ?? "unknown schema failure");
    }

    /// <summary>
    /// One resilience pipeline per model: a circuit breaker so a model in
    /// hard failure is short-circuited, and a timeout so hung calls are
    /// bounded.
    /// </summary>
    private ResiliencePipeline GetPipeline(ModelId modelId)
    {
        // The lock makes concurrent first calls for one model share a single pipeline, and with it
        // a single circuit breaker state.
        using (_pipelineLock.EnterScope())
        {
            if (_pipelines.TryGetValue(modelId, out var pipeline))
            {
                return pipeline;
            }

            pipeline = new ResiliencePipelineBuilder()
                .AddCircuitBreaker(new CircuitBreakerStrategyOptions
                {
                    FailureRatio = _options.CircuitBreakerFailureRatio,
                    MinimumThroughput = _options.CircuitBreakerMinimumThroughput,
                    BreakDuration = _options.CircuitBreakerBreakDuration,
                    // Cancellations and context-window overflows are not a
                    // health signal and do not open the breaker.
                    ShouldHandle = static args => ValueTask.FromResult(
                        args.Outcome.Exception is not null
                        and not OperationCanceledException
                        and not ContextOverflowException),
                })
                .AddTimeout(new TimeoutStrategyOptions { Timeout = _options.ProviderTimeout })
                .Build();

            _pipelines[modelId] = pipeline;
            return pipeline;
        }
    }
}
