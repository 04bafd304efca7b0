/*
 * Two toolkit tools share one injected artifact store. save-artifact normalizes and checks the
 * media type, refuses empty content and anything over 1,000,000 UTF-8 bytes, then hands the bytes
 * to the store and returns what the store reports. get-artifact parses the id, fetches the bytes,
 * decodes them as strict UTF-8, refuses text holding a NUL, and cuts the text at 100,000
 * characters. Its result is marked untrusted external data.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Arguments of save-artifact.</summary>
public sealed record SaveArtifactRequest(
    [property: Description("The text to keep.")]
    string Content,
    [property: Description("Its media type: text/plain (the default), text/markdown, text/csv, application/json and other text types.")]
    string MediaType = "text/plain",
    [property: Description("A short description of what it is.")]
    string? Description = null);

/// <summary>The saved artifact: its id (for get-artifact and request-review), media type, size and hash.</summary>
public sealed record SaveArtifactResult(ArtifactId Id, string MediaType, long Bytes, string ContentHash);

/// <summary>Arguments of get-artifact.</summary>
public sealed record GetArtifactRequest(
    [property: Description("The artifact id, as save-artifact or another tool returned it.")]
    string Id);

/// <summary>
/// The text of an artifact, cut to the first <see cref="GetArtifactTool.MaxChars"/> characters.
/// Artifacts may hold anything any tool stored, so the output counts as untrusted data.
/// </summary>
public sealed record GetArtifactResult(ArtifactId Id, long Bytes, string Text, bool Truncated) : IToolOutputTrust
{
    /// <summary>
    /// Keeps OutputTrust out of the serialized result, so the agent receives only the id, size,
    /// text and truncation flag, while the trust level is read through IToolOutputTrust.
    /// </summary>
    [JsonIgnore]
    public TrustLevel? OutputTrust => TrustLevel.UntrustedExternalData;
}

/// <summary><c>save-artifact</c> — keeps a text (a report, a data extract, a draft) in the artifact store.</summary>
public sealed class SaveArtifactTool : ToolkitTool<SaveArtifactRequest, SaveArtifactResult>
{
    /// <summary>The largest artifact saved, in UTF-8 bytes.</summary>
    public const int MaxBytes = 1_000_000;

    private const string Name = "save-artifact";

    private static readonly string[] TextApplications =
        ["application/json", "application/xml", "application/yaml", "application/x-yaml", "application/x-ndjson", "application/csv"];

    private readonly IArtifactStore _artifacts;

    public SaveArtifactTool(IArtifactStore artifacts)
        : base(Define(
            Name,
            "save a text (report, draft, data extract) as an artifact, up to 1 MB; returns its id for get-artifact or request-review",
            ToolOperation.Write,
            SideEffectKind.Local,
            RiskTier.ReversibleWrite,
            "artifacts/*",
            30,
            30,
            false))
        => _artifacts = artifacts;

    /// <summary><c>artifacts/new</c>: every save makes a new artifact.</summary>
    public override string ResolveResource(SaveArtifactRequest request) => "artifacts/new";

    public override async Task<SaveArtifactResult> ExecuteAsync(SaveArtifactRequest request, ToolContext context, CancellationToken ct)
    {
        // A null media type becomes "" and fails the check below; " Text/Markdown " becomes
        // "text/markdown", which is also the value stored.
        var mediaType = (request.MediaType ?? string.Empty).Trim().ToLowerInvariant();
        // A bare "text/" (length 5) is refused; any longer type starting with "text/", such as
        // "text/x-log", passes.
        if (!(mediaType.StartsWith("text/", StringComparison.Ordinal) && mediaType.Length > 5) && !TextApplications.Contains(mediaType))
        {
            throw new ToolExecutionException($"{Name}.unsupported_media_type", $"save-artifact keeps text; '{request.MediaType}' is not a text media type");
        }

        // This runs after the media-type check, so empty content with a bad type reports
        // unsupported_media_type.
        if (string.IsNullOrEmpty(request.Content))
        {
            throw new ToolExecutionException($"{Name}.empty_content", "there is nothing to save");
        }

        // The limit counts UTF-8 bytes, not characters: "é" takes 2 bytes, so 500,001 of them
        // exceed 1,000,000.
        var bytes = Encoding.UTF8.GetBytes(request.Content);
        if (bytes.Length > MaxBytes)
        {
            // MaxBytes / 1_000_000 is the integer 1, so the message reads "1 MB".
            throw new ToolExecutionException($"{Name}.too_large", $"the content is larger than {MaxBytes / 1_000_000} MB");
        }

        // A blank description is stored as null; any other description is trimmed.
        var description = string.IsNullOrWhiteSpace(request.Description) ? null : request.Description.Trim();
        var saved = await _artifacts.PutAsync(bytes, mediaType, description, ct).ConfigureAwait(false);
        // The result reports the store's values for id, media type, size and hash, not the
        // request's.
        return new SaveArtifactResult(saved.Id, saved.MediaType, saved.SizeBytes, saved.ContentHash);
    }
}

/// <summary><c>get-artifact</c> — reads a text artifact back by id; binary artifacts are refused.</summary>
public sealed class GetArtifactTool : ToolkitTool<GetArtifactRequest, GetArtifactResult>
{
    /// <summary>The most characters returned.</summary>
    public const int MaxChars = 100_000;

    private const string Name = "get-artifact";
    /// <summary>
    /// With throwOnInvalidBytes, malformed byte sequences raise DecoderFallbackException instead of
    /// turning into replacement characters, and ExecuteAsync reports that exception as not_text.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private readonly IArtifactStore _artifacts;

    public GetArtifactTool(IArtifactStore artifacts)
        : base(Define(
            Name,
            "read a text artifact by its id (the first 100,000 characters)",
            ToolOperation.Read,
            SideEffectKind.None,
            RiskTier.ReadOnly,
            "artifacts/*",
            30,
            60,
            true))
        => _artifacts = artifacts;

    public override async Task<GetArtifactResult> ExecuteAsync(GetArtifactRequest request, ToolContext context, CancellationToken ct)
    {
        // The id text must parse before the store is asked; anything else fails as invalid_id.
        if (!ServiceToolSupport.TryParseId(request.Id, "artifact", out var id))
        {
            throw new ToolExecutionException($"{Name}.invalid_id", $"'{request.Id}' is not an artifact id");
        }

        // A null from the store means no such artifact.
        var bytes = await _artifacts.GetAsync(ArtifactId.From(id), ct).ConfigureAwait(false)
            ?? throw new ToolExecutionException($"{Name}.not_found", $"there is no artifact {id}");
        string text;
        try
        {
            text = StrictUtf8.GetString(bytes.Span);
        }
        catch (DecoderFallbackException)
        {
            throw new ToolExecutionException($"{Name}.not_text", $"artifact {id} is binary, not text");
        }

        // Bytes that decode as valid UTF-8 can still hold NUL, which is treated as a sign of
        // binary content.
        if (text.Contains('\0'))
        {
            throw new ToolExecutionException($"{Name}.not_text", $"artifact {id} is binary, not text");
        }

        // The limit counts UTF-16 chars. If the char at index 99,999 is a high surrogate, the text
        // is cut to 99,999 chars so its pair stays whole.
        var truncated = text.Length > MaxChars;
        if (truncated)
        {
            // A cut never splits a surrogate pair.
            text = text[..(char.IsHighSurrogate(text[MaxChars - 1]) ? MaxChars - 1 : MaxChars)];
        }

        // Bytes is the stored artifact's full length, not the length of the possibly cut text.
        return new GetArtifactResult(ArtifactId.From(id), bytes.Length, text, truncated);
    }
}
