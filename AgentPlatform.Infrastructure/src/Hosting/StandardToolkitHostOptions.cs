using AgentPlatform.Tools.Mcp;
using AgentPlatform.Tools.Toolkit;
namespace AgentPlatform.Infrastructure.Hosting;
/// <summary>
/// Host-level toggles for the standard toolkit integration; defaults keep it
/// off. Nothing here switches anything on by itself — the host's own wiring
/// reads these toggles.
/// </summary>
public sealed class StandardToolkitHostOptions
{
    /// <summary>
    /// Bound from this section in AddDatabaseTools; there Enabled and RootDir decide whether
    /// migration tools are registered.
    /// </summary>
    public const string SectionName = "AgentPlatform:Toolkit";
    /// <summary>Default off: the toolkit stays disabled until turned on.</summary>
    public bool Enabled { get; set; }
    /// <summary>Shared root exposed to the enabled toolkit.</summary>
    public string? RootDir { get; set; }
    /// <summary>Build toolchain over the sandboxed executor; default off.</summary>
    public bool Toolchain { get; set; }
    /// <summary>Environment variables (name to value) passed to the toolchain.</summary>
    public Dictionary<string, string> ToolchainEnvironment { get; set; } = new();
    /// <summary>Screenshot tools.</summary>
    public bool Screenshots { get; set; }
    /// <summary>Restricts screenshots to local targets; default on.</summary>
    public bool ScreenshotsLocalOnly { get; set; } = true;
    /// <summary>Web search engine (e.g. "duckduckgo", "brave").</summary>
    public string? WebSearch { get; set; }
    /// <summary>Environment variable holding the web-search engine API key.</summary>
    public string? WebSearchApiKeyEnv { get; set; }
    /// <summary>Base URL of the web search server; unset, the provider's public address.</summary>
    public string? WebSearchBaseUrl { get; set; }
    /// <summary>
    /// Date/time tools: the time zone and locale to render results in, plus
    /// the weekend days and the public holidays.
    /// </summary>
    public string? TimeZone { get; set; }
    /// <summary>
    /// Locale and currency used when rendering date/time results, with no default set.
    /// </summary>
    public string? Locale { get; set; }
    public string? Currency { get; set; }
    /// <summary>
    /// No initializer, so this stays null when configuration gives no weekend days, unlike the
    /// dictionaries beside it.
    /// </summary>
    public List<string> Weekend { get; set; }
    /// <summary>
    /// Holidays keyed by name to value as configured; empty by default.
    /// </summary>
    public Dictionary<string, string> Holidays { get; set; } = new();
    /// <summary>Path of the change ledger file.</summary>
    public string? ChangeLedgerFile { get; set; }
    /// <summary>Path of the records file.</summary>
    public string? RecordsFile { get; set; }
    /// <summary>Media tools.</summary>
    public bool Media { get; set; }

    /// <summary>Page size for document exports (e.g. a4 or letter).</summary>
    public string DocumentPageSize { get; set; } = "a4";
    /// <summary>Base URL of the transcription server.</summary>
    public string? TranscriptionBaseUrl { get; set; }
    /// <summary>Model the transcription server is configured for.</summary>
    public string? TranscriptionModel { get; set; }
    /// <summary>Environment variable holding the transcription server's API token.</summary>
    public string? TranscriptionApiKeyEnv { get; set; }
}
