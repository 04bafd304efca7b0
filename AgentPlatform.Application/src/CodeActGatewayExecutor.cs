using System.Text.Json;
using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>
/// Bridges a CodeAct program's tool calls into the full harness. Each call is
/// mediated through the agent's <see cref="IAgentActionGateway"/> — charter and
/// trust, conformance, risk tiering, scoped authorization, budget, approval,
/// durable execution, audit — and only a gateway-executed, succeeded result is
/// returned to the program. The program's return value is the output of its last
/// such call, so its declared output schema is validated by the runtime.
///
/// Arguments arrive as one JSON object; a <c>_resource</c> key names the resource
/// scope (defaulting to <c>codeact/inner</c>).
/// Beliefs the inner tools return are not promoted to the outer memory — the
/// program itself turns that evidence into a reasoned decision.
/// </summary>
public static class CodeActGatewayExecutor
{
    public static Func<string, JsonElement, Task<AgentActionResult>> Create(
        IAgentActionGateway gateway,
        IToolExecutionStore executions,
        IToolRegistry tools,
        AgentCharter charter,
        AgentTask task,
        TimeProvider timeProvider,
        CancellationToken cancellationToken = default)
    {
        // One state is shared by every call from the returned delegate, rather than built per
        // call.
        var state = AgentState.Initial(charter.AgentId, task.Id, timeProvider.GetUtcNow());

        return async (toolName, args) =>
        {
            // Non-object arguments, such as an array or a number, are replaced by an empty object
            // instead of failing.
            var node = args.ValueKind == JsonValueKind.Object
                ? JsonNode.Parse(args.GetRawText())!.AsObject()
                : new JsonObject();

            // The _resource key is read only when it is a JSON string; otherwise the default scope
            // applies. It is always removed so the tool never receives it as an argument.
            var resource = node.TryGetPropertyValue("_resource", out var r) && r is JsonValue rv
                && rv.TryGetValue<string>(out var rs) ? rs : "codeact/inner";
            node.Remove("_resource");

            // An unregistered tool is proposed as Read; the gateway still decides whether it
            // may run.
            var operation = tools.TryGet(toolName, out var executable)
                ? executable.Definition.Operation
                : ToolOperation.Read;

            var decision = new AgentDecision(
                Kind: DecisionKind.Act, BeliefUpdates: [],
                Action: new AgentActionProposal(
                    Id: ProposalId.New(),
                    ToolName: toolName,
                    Operation: operation,
                    Arguments: JsonDocument.Parse(node.ToJsonString()).RootElement.Clone(),
                    Resource: resource,
                    Justification: $"codeact program call to '{toolName}'",
                    ExpectedPostcondition: "result consumed by the codeact program",
                    IdempotencyKey: null),
                RevisedPlan: null, Confidence: 0.9, Novelty: 0.1, EstimatedRisk: 0.1,
                ShouldEscalate: false, EscalationReason: null);

            var result = await gateway.ExecuteAsync(task, state, decision, cancellationToken).ConfigureAwait(false);

            // The stored execution output replaces the summary only when both the gateway result
            // and the stored record succeeded; otherwise the gateway result is returned unchanged.
            if (result.Succeeded)
            {
                var exec = await executions.GetAsync(decision.Action.Id, cancellationToken).ConfigureAwait(false);
                if (exec?.Succeeded is true && exec.Output is { } output)
                    return result with { Summary = output.GetRawText() };
            }

            return result;
        };
    }
}
