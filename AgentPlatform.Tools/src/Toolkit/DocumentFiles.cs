using System.Globalization;
using System.Security.Cryptography;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Facts about workspace files shared by the file and document tools.</summary>
public static class DocumentFiles
{
    /// <summary>The toolkit's own folders under the workspace root, which no tool may change.</summary>
    public static readonly IReadOnlyList<string> ProtectedFolders = [".staging", ".trash"];

    /// <summary>Media types by lower-case file extension.</summary>
    public static readonly IReadOnlyDictionary<string, string> MediaTypes = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [".txt"] = "text/plain", [".md"] = "text/markdown", [".csv"] = "text/csv", [".tsv"] = "text/tab-separated-values",
        [".json"] = "application/json", [".xml"] = "application/xml", [".html"] = "text/html", [".pdf"] = "application/pdf",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
        [".webp"] = "image/webp", [".bmp"] = "image/bmp",
        [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".mp4"] = "video/mp4", [".webm"] = "video/webm",
        [".srt"] = "application/x-subrip", [".vtt"] = "text/vtt",
    };

    /// <summary>Whether a resolved path is one of the protected folders or inside one.</summary>
    public static bool IsProtected(string root, string path)
    {
        var relative = Relative(root, path);
        var first = relative.Split('/', 2)[0];
        return ProtectedFolders.Contains(first, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A file or a directory is there.</summary>
    public static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>The path relative to the (link-resolved) workspace root, with forward slashes.</summary>
    public static string Relative(string root, string path) =>
        Path.GetRelativePath(FileToolPaths.SafePath(root, "."), path).Replace('\\', '/');

    /// <summary>Last write time in UTC, ISO 8601.</summary>
    public static string Modified(string path) =>
        (Directory.Exists(path) ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path))
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Lower-case hex SHA-256 of a file's content.</summary>
    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
