namespace AgentPlatform.ModelRuntime.Adapters;

/// <summary>How an OpenAI-compatible server is given the structured-output schema.</summary>
public enum SchemaStyle
{
    /// <summary>
    /// <c>response_format</c> of type <c>json_schema</c>: the server enforces the schema, sent in
    /// strict form (<see cref="StrictSchema.ToStrict"/>).
    /// </summary>
    JsonSchema,

    /// <summary>
    /// <c>response_format</c> of type <c>json_object</c>, for servers without schema support: the
    /// server only enforces JSON, and the schema goes into the system prompt.
    /// </summary>
    JsonObject,
}
