using System.Text.Json.Nodes;

namespace AgentPlatform.Tools.Mcp;

/// <summary>The JSON-RPC 2.0 envelope MCP messages travel in.</summary>
public static class JsonRpcMessage
{
    /// <summary>
    /// A request, or a notification when <paramref name="id"/> is null. Parameters that already
    /// sit in another tree are copied, since a node can have only one parent.
    /// </summary>
    public static JsonObject Create(long? id, string method, JsonNode? parameters)
    {
        var message = new JsonObject { ["jsonrpc"] = "2.0" };
        if (id is { } value)
        {
            message["id"] = value;
        }

        message["method"] = method;
        if (parameters is not null)
        {
            message["params"] = parameters.Parent is null ? parameters : parameters.DeepClone();
        }

        return message;
    }
}
