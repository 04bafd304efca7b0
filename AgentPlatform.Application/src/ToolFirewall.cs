using System.Text;
using System.Text.Json;
using AgentPlatform.Abstractions;
using Microsoft.Extensions.Options;

namespace AgentPlatform.Application;

/// <summary>Limits and switches of <see cref="DefaultToolFirewall"/>.</summary>
public sealed class ToolFirewallOptions
{
    /// <summary>Largest argument document, in UTF-8 bytes, a tool may be called with; zero or less means no limit.</summary>
    public int MaxArgumentBytes { get; set; } = 1024 * 1024;

    /// <summary>Largest tool output, in UTF-8 bytes of its JSON, passed on; zero or less means no limit.</summary>
    public int MaxOutputBytes { get; set; } = 4 * 1024 * 1024;

    /// <summary>Refuses a call whose declared sensitive arguments carry text the classifier flags as injection.</summary>
    public bool ScreenSensitiveArguments { get; set; } = true;

    /// <summary>
    /// Blocks output the classifier flags as injection. Off by default: flagged output is passed on
    /// marked down to <see cref="TrustLevel.UntrustedExternalData"/>, so the agent still sees it as data
    /// and the gateway's taint check keeps it out of sensitive arguments.
    /// </summary>
    public bool BlockInjectedOutput { get; set; }
}

/// <summary>
/// Checks tool calls at the gateway. Input: the argument document must fit the size limit, and
/// the arguments a tool declares sensitive must not carry text that reads as an injection.
/// Output: the output must fit its size limit; output that reads as an injection is marked down
/// to untrusted data, or blocked when <see cref="ToolFirewallOptions.BlockInjectedOutput"/> is set.
/// </summary>
public sealed class DefaultToolFirewall(IPromptInjectionClassifier classifier, IOptions<ToolFirewallOptions> options) : IToolFirewall
{
    private readonly ToolFirewallOptions _options = options.Value;

    public Task<Result> CheckInputAsync(ToolDefinition tool, ToolRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        var size = Encoding.UTF8.GetByteCount(request.Arguments.ValueKind == JsonValueKind.Undefined ? string.Empty : request.Arguments.GetRawText());
        if (_options.MaxArgumentBytes > 0 && size > _options.MaxArgumentBytes)
        {
            return Task.FromResult(Result.Failure("firewall.input_too_large",
                $"arguments of '{tool.Name}' are {size} bytes, over the {_options.MaxArgumentBytes}-byte limit"));
        }

        if (_options.ScreenSensitiveArguments
            && tool.SensitiveArguments is { Count: > 0 } sensitive
            && request.Arguments.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in sensitive)
            {
                if (!request.Arguments.TryGetProperty(name, out var value))
                {
                    continue;
                }

                var assessment = classifier.Assess(string.Join('\n', StringValues(value)));
                if (assessment.IsLikelyInjection)
                {
                    return Task.FromResult(Result.Failure("firewall.input_injection",
                        $"sensitive argument '{name}' of '{tool.Name}' reads as an injection ({string.Join(", ", assessment.Signals)})"));
                }
            }
        }

        return Task.FromResult(Result.Success());
    }

    public Task<Result<ToolExecutionResult>> CheckOutputAsync(
        ToolDefinition tool, ToolExecutionResult result, ToolContext context, CancellationToken cancellationToken)
    {
        var output = result.Output is { ValueKind: not JsonValueKind.Undefined } json ? json : (JsonElement?)null;
        if (output is { } body && _options.MaxOutputBytes > 0)
        {
            var size = Encoding.UTF8.GetByteCount(body.GetRawText());
            if (size > _options.MaxOutputBytes)
            {
                return Task.FromResult(Result<ToolExecutionResult>.Failure("firewall.output_too_large",
                    $"output of '{tool.Name}' is {size} bytes, over the {_options.MaxOutputBytes}-byte limit"));
            }
        }

        // Only string values are read: the output's own JSON structure is the tool's, not the
        // content's, and would otherwise look like a tool call.
        var text = new List<string>();
        if (output is { } values)
        {
            text.AddRange(StringValues(values));
        }

        if (result.ErrorMessage is { Length: > 0 } error)
        {
            text.Add(error);
        }

        var assessment = classifier.Assess(string.Join('\n', text));
        if (!assessment.IsLikelyInjection)
        {
            return Task.FromResult(Result<ToolExecutionResult>.Success(result));
        }

        var signals = string.Join(", ", assessment.Signals);
        return Task.FromResult(_options.BlockInjectedOutput
            ? Result<ToolExecutionResult>.Failure("firewall.output_injection",
                $"output of '{tool.Name}' reads as an injection ({signals})")
            : Result<ToolExecutionResult>.Success(result with { OutputTrust = TrustLevel.UntrustedExternalData }));
    }

    /// <summary>Every string in the element, property names excluded, depth first.</summary>
    private static IEnumerable<string> StringValues(JsonElement element)
    {
        var pending = new Stack<JsonElement>();
        pending.Push(element);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            switch (current.ValueKind)
            {
                case JsonValueKind.String:
                    yield return current.GetString()!;
                    break;
                case JsonValueKind.Object:
                    foreach (var property in current.EnumerateObject())
                    {
                        pending.Push(property.Value);
                    }

                    break;
                case JsonValueKind.Array:
                    foreach (var item in current.EnumerateArray())
                    {
                        pending.Push(item);
                    }

                    break;
            }
        }
    }
}
