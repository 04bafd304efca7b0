using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Base of the toolkit's typed tools: holds the definition, validates nothing by default, and
/// names workspace resources as <c>workspace/&lt;relative path&gt;</c> so a charter can grant
/// them by pattern.
/// </summary>
public abstract class ToolkitTool<TRequest, TResult> : IAgentTool<TRequest, TResult>
    where TRequest : class
    where TResult : class
{
    /// <summary>A tool whose definition is set later by its constructor body.</summary>
    protected ToolkitTool()
    {
    }

    protected ToolkitTool(ToolDefinition definition) => Definition = definition;

    public ToolDefinition Definition { get; protected init; } = null!;

    /// <summary>
    /// Builds a definition whose request and response schemas come from the tool's own types.
    /// </summary>
    public static ToolDefinition Define(
        string name,
        string description,
        ToolOperation operation,
        SideEffectKind sideEffect,
        RiskTier tier,
        string resourceScope,
        int timeoutSeconds,
        int rateLimitPerMinute,
        bool idempotent,
        DataPlacement? outputPlacement = null) =>
        new(name, description, operation, Schema(typeof(TRequest)), Schema(typeof(TResult)), [sideEffect], idempotent,
            TimeSpan.FromSeconds(timeoutSeconds), rateLimitPerMinute, resourceScope, tier, outputPlacement);

    public virtual Task<ToolValidationResult> ValidateAsync(TRequest request, ToolContext context, CancellationToken cancellationToken) =>
        Task.FromResult(ToolValidationResult.Success);

    public abstract Task<TResult> ExecuteAsync(TRequest request, ToolContext context, CancellationToken cancellationToken);

    public virtual string? ResolveResource(TRequest request) => null;

    /// <summary>The resource name of a workspace path: <c>workspace/</c> plus the path with forward slashes.</summary>
    protected static string WorkspaceResource(string? path)
    {
        var relative = (path ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');
        while (relative.StartsWith("./", StringComparison.Ordinal))
        {
            relative = relative[2..];
        }

        return relative is "" or "." ? "workspace/." : "workspace/" + relative;
    }

    /// <summary>The failure of a tool whose host never gave it what it needs.</summary>
    protected static ToolExecutionException Unconfigured(string tool) =>
        new($"{tool}.unconfigured", $"{tool} is not configured on this host");

    private static JsonElement Schema(Type type)
    {
        var node = JsonSchemaExporter.GetJsonSchemaAsNode(PlatformJson.Standard, type, new JsonSchemaExporterOptions
        {
            TreatNullObliviousAsNonNullable = true,
            TransformSchemaNode = static (context, schema) =>
            {
                var description = (context.PropertyInfo?.AttributeProvider as MemberInfo)?.GetCustomAttribute<DescriptionAttribute>()?.Description;
                if (description is not null && schema is JsonObject property)
                {
                    property["description"] = description;
                }

                return schema;
            },
        });
        return JsonSerializer.SerializeToElement(node);
    }
}
