/*
 * Immutable record carrying optional inputs for a time-context query; each input's text lives in a
 * Description attribute.
 */
using System.ComponentModel;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The property: target attaches each Description to the generated property rather than the
/// constructor parameter; omitted arguments default to null.
/// </summary>
public sealed record GetTimeContextRequest(
    [property: Description("IANA time zone. Optional. For example: Europe/Rome, UTC, Asia/Kolkata.")]
    string? TimeZone = null,
    [property: Description("Logical date. Optional. Accepted: today, yesterday, tomorrow, or ISO format YYYY-MM-DD.")]
    string? Date = null,
    [property: Description("Optional business days to add. Negative values subtract business days. Use with logical date.")]
    int? AddBusinessDays = null);
