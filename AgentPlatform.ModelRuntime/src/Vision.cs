using System.Text.Json.Nodes;
using AgentPlatform.Abstractions;

namespace AgentPlatform.ModelRuntime;

/// <summary>
/// Shared helpers for constructing multimodal model requests: the image-as-message shape
/// for each provider and the note shown to a model that was handed images but cannot see them.
/// </summary>
public static class Vision
{
    /// <summary>
    /// Per-image size ceiling for model input. Oversized images are dropped rather than
    /// truncated.
    /// </summary>
    public const int MaxImageBytes = 5_000_000;

    /// <summary>
    /// Cap on how many images one model turn carries. The newest evidence wins when a run
    /// has grown screens over its history.
    /// </summary>
    public const int MaxImagesPerRequest = 2;

    /// <summary>Media types a vision model can be given.</summary>
    public static readonly IReadOnlyList<string> ImageMediaTypes = ["image/png", "image/jpeg", "image/gif", "image/webp"];

    /// <summary>
    /// Shown in place of attached images for a model that cannot see them: the text still
    /// flows, and the note keeps the model from hallucinating what it cannot see.
    /// </summary>
    public static string OmittedNote(int count) => $"\n\n[{count} image(s) omitted: this model is not configured to see images]";

    /// <summary>
    /// <c>content</c> for an OpenAI-compatible user message: a plain string, unless the
    /// model can see and the call carries images - then a parts array (<c>text</c> plus
    /// an <c>image_url</c> of type data-URI per image).
    /// </summary>
    public static JsonNode OpenAiUserContent(string user, IReadOnlyList<ModelImage>? images, bool vision)
    {
        // Null and empty lists take the same path: the content is a plain string with no note.
        if (images is not { Count: > 0 })
        {
            return user;
        }

        if (!vision)
        {
            // The text still goes through, and the note tells the model how many images it can't
            // see.
            return user + OmittedNote(images.Count);
        }

        var parts = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = user } };
        foreach (var image in images)
        {
            parts.Add(new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject { ["url"] = $"data:{image.MediaType};base64,{image.Data}" },
            });
        }

        return parts;
    }

    /// <summary>
    /// <c>content</c> for an Anthropic user message: a plain string, unless the model can
    /// see and the call carries images - then a blocks array (an <c>image</c> block with a
    /// base64 source per image, followed by a text block).
    /// </summary>
    public static JsonNode AnthropicUserContent(string user, IReadOnlyList<ModelImage>? images, bool vision)
    {
        if (images is not { Count: > 0 })
        {
            return user;
        }

        if (!vision)
        {
            return user + OmittedNote(images.Count);
        }

        var blocks = new JsonArray();
        foreach (var image in images)
        {
            blocks.Add(new JsonObject
            {
                ["type"] = "image",
                ["source"] = new JsonObject { ["type"] = "base64", ["media_type"] = image.MediaType, ["data"] = image.Data },
            });
        }

        // The text block goes after the image blocks here, while the OpenAI-style parts above put
        // the text first.
        blocks.Add(new JsonObject { ["type"] = "text", ["text"] = user });
        return blocks;
    }

    /// <summary>
    /// Ollama-native user message: text content plus a raw base64 <c>images</c> array.
    /// </summary>
    public static JsonObject OllamaUserMessage(string user, IReadOnlyList<ModelImage>? images, bool vision)
    {
        if (images is not { Count: > 0 })
        {
            return new JsonObject { ["role"] = "user", ["content"] = user };
        }

        if (!vision)
        {
            return new JsonObject { ["role"] = "user", ["content"] = user + OmittedNote(images.Count) };
        }

        var imageArray = new JsonArray();
        foreach (var image in images)
        {
            // Only raw base64 is sent; unlike the other shapes, the media type is dropped.
            imageArray.Add(image.Data);
        }

        return new JsonObject { ["role"] = "user", ["content"] = user, ["images"] = imageArray };
    }
}

/// <summary>
/// Decorator that resolves image-kind evidence artifacts into ModelRequest.Images before
/// the inner client sees the request, unless the request already carries images.
/// </summary>
public sealed class VisionModelClient(IStructuredModelClient inner, IArtifactStore artifacts, int maxImages = Vision.MaxImagesPerRequest, int maxBytes = Vision.MaxImageBytes) : IStructuredModelClient
{
    public async Task<StructuredModelResponse<T>> GenerateAsync<T>(ModelRequest request, CancellationToken cancellationToken) where T : class
    {
        // Explicit images win outright.
        if (request.Images is not { Count: > 0 } && maxImages > 0)
        {
            var images = await ImagesForAsync(request, cancellationToken).ConfigureAwait(false);
            if (images.Count > 0)
            {
                // If nothing resolves, the original request goes through unchanged and Images is
                // not set to an empty list.
                request = request with { Images = images };
            }
        }

        return await inner.GenerateAsync<T>(request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves up to maxImages image-kind evidence artifacts into ModelImage values, keeping
    /// the newest evidence. The cap applies per request; a repeated artifact counts once, at
    /// its latest position.
    /// </summary>
    public async Task<IReadOnlyList<ModelImage>> ImagesForAsync(ModelRequest request, CancellationToken cancellationToken)
    {
        var picked = new List<(ArtifactReference Ref, string Section)>();
        // Evidence is scanned in order, so later entries count as newer. Example: evidence A, B, A
        // gives picked = [B, A].
        foreach (var item in request.Context.Evidence)
        {
            if (item.Source is ArtifactReference reference
                && Vision.ImageMediaTypes.Contains(reference.MediaType)
                && reference.SizeBytes <= maxBytes)
            {
                // Removing the earlier entry before adding again moves a repeated artifact to its
                // latest position, so it uses only one slot.
                picked.RemoveAll(p => p.Ref.Id == reference.Id);
                picked.Add((reference, item.Section));
            }
        }

        var images = new List<ModelImage>();
        // Of the remaining candidates, the last maxImages are kept. With maxImages 2 and picked
        // [X, Y, Z], Y and Z are loaded.
        foreach (var (reference, section) in picked.TakeLast(maxImages))
        {
            var bytes = await artifacts.GetAsync(reference.Id, cancellationToken).ConfigureAwait(false);
            // Null, empty or oversized content is skipped instead of replaced, so fewer than
            // maxImages images can come back.
            if (bytes is { Length: > 0 } content && content.Length <= maxBytes)
            {
                // A missing description falls back to naming the evidence section the image came
                // from.
                images.Add(new ModelImage(reference.MediaType, Convert.ToBase64String(content.Span), string.IsNullOrEmpty(reference.Description) ? $"image from {section}" : reference.Description));
            }
        }

        return images;
    }
}
