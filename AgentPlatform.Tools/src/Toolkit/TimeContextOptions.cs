namespace AgentPlatform.Tools.Toolkit;

public sealed class TimeContextOptions
{
    /// <summary>IANA time zone, e.g. "Europe/London".</summary>
    public string? TimeZone { get; set; }

    /// <summary>BCP-47 language tag used for weekday and month names, e.g. "en-GB" or "fr-FR".</summary>
    public string? Locale { get; set; }

    /// <summary>ISO-4217 currency code used for money figures, e.g. "USD", "EUR" or "GBP".</summary>
    public string? Currency { get; set; }

    /// <summary>
    /// Day names treated as the weekend.
    /// </summary>
    public List<string>? Weekend { get; set; }

    /// <summary>Date to a public holiday name, e.g. "2026-12-25" to "Christmas".</summary>
    public Dictionary<string, string>? Holidays { get; set; }
}
