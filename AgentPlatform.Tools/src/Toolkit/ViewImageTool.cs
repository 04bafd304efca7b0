using System.ComponentModel;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Arguments of view-image.</summary>
public sealed record ViewImageRequest(
    [property: Description("The image file in the workspace: .png, .jpg, .jpeg, .gif or .webp.")]
    string Path);

/// <summary>
/// The image as stored: its artifact, media type, size and pixel dimensions. The artifact itself
/// travels outside the model-visible output, for a vision model to be shown.
/// </summary>
public sealed record ViewImageResult(
    string Path,
    string MediaType,
    long Bytes,
    int Width,
    int Height,
    ArtifactId ArtifactId,
    [property: JsonIgnore] ArtifactReference OutputArtifact) : IToolOutputArtifact;

/// <summary>
/// <c>view-image</c> — stores an image from the workspace as an artifact, so the next model turn of
/// a vision-capable model sees it.
/// </summary>
public sealed class ViewImageTool : ToolkitTool<ViewImageRequest, ViewImageResult>
{
    /// <summary>The largest image a vision model is handed; bigger ones would be dropped on the way.</summary>
    public const int MaxBytes = 5_000_000;

    private static readonly string[] Viewable = ["image/png", "image/jpeg", "image/gif", "image/webp"];

    private readonly string _root;
    private readonly IArtifactStore _artifacts;

    public ViewImageTool(string root, IArtifactStore artifacts)
        : base(Define(
            "view-image",
            "look at a .png, .jpg, .gif or .webp image in the workspace (at most 5 MB): it is shown to you on your next turn "
            + "if your model can see images; returns its media type and pixel size",
            ToolOperation.Read,
            SideEffectKind.None,
            RiskTier.ReadOnly,
            "workspace/*",
            30,
            30,
            true))
        => (_root, _artifacts) = (root, artifacts);

    public override string ResolveResource(ViewImageRequest request) => WorkspaceResource(request.Path);

    public override async Task<ViewImageResult> ExecuteAsync(ViewImageRequest request, ToolContext context, CancellationToken ct)
    {
        if (!DocumentFiles.MediaTypes.TryGetValue(Path.GetExtension(request.Path).ToLowerInvariant(), out var named) || !Viewable.Contains(named))
        {
            throw new ToolExecutionException("view-image.unsupported", "view-image shows .png, .jpg, .jpeg, .gif and .webp files");
        }

        var path = FileToolPaths.SafePath(_root, request.Path);
        if (DocumentFiles.IsProtected(_root, path))
        {
            throw new ToolExecutionException("view-image.protected", $"'{request.Path}' is inside a folder the toolkit keeps for itself");
        }

        if (!File.Exists(path))
        {
            throw new ToolExecutionException("view-image.not_found", $"'{request.Path}' does not exist");
        }

        if (new FileInfo(path).Length > MaxBytes)
        {
            throw new ToolExecutionException("view-image.too_large", $"'{request.Path}' is larger than {MaxBytes / 1_000_000} MB");
        }

        var data = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        // The bytes decide the media type, not the name: a vision model rejects an image sent
        // under the wrong type.
        var mediaType = ImageFormats.MediaType(data);
        if (mediaType is null || !Viewable.Contains(mediaType) || ImageFormats.Size(data) is not { } size)
        {
            throw new ToolExecutionException("view-image.unreadable",
                $"the content of '{request.Path}' is not a readable png, jpeg, gif or webp image");
        }

        var artifact = await _artifacts.PutAsync(data, mediaType, $"image {request.Path} ({size.Width}x{size.Height})", ct).ConfigureAwait(false);
        return new ViewImageResult(request.Path, mediaType, data.Length, size.Width, size.Height, artifact.Id, artifact);
    }
}
