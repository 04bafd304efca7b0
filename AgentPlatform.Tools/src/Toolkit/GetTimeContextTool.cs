using System.Globalization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The answer of get-time-context: now in the zone, the logical date with its weekday and month
/// names in the locale, whether it is a weekend day or a holiday, and the business date N business
/// days away when asked for.
/// </summary>
public sealed record TimeContextResult(
    string Now,
    string TimeZone,
    string UtcOffset,
    string Date,
    string Weekday,
    string Month,
    bool IsWeekend,
    string? Holiday,
    bool IsBusinessDay,
    int? AddBusinessDays,
    string? BusinessDate,
    string? BusinessWeekday,
    string? Locale,
    string? Currency);

/// <summary>
/// <c>get-time-context</c> — the date and time facts a model cannot know by itself. The options are
/// checked once, in the constructor, which throws <see cref="ArgumentException"/> on an unknown time
/// zone, locale, currency or weekend day, or a holiday date that is not YYYY-MM-DD. Unset options
/// mean UTC, invariant (English) names, no currency (unless the locale names a region) and a
/// Saturday/Sunday weekend.
/// </summary>
public sealed class GetTimeContextTool : ToolkitTool<GetTimeContextRequest, TimeContextResult>
{
    /// <summary>
    /// Bounds the day-by-day loop in AddBusinessDays.
    /// </summary>
    private const int MaxBusinessDays = 10_000;
    private const string IsoDate = "yyyy-MM-dd";

    private readonly TimeZoneInfo _zone;
    private readonly CultureInfo _culture;
    private readonly string? _locale;
    private readonly string? _currency;
    private readonly HashSet<DayOfWeek> _weekend;
    private readonly Dictionary<DateOnly, string> _holidays = [];
    private readonly TimeProvider _time;

    public GetTimeContextTool(TimeContextOptions options, TimeProvider? timeProvider = null)
        : base(Define("get-time-context",
            "the current date and time in the configured time zone, weekday and month names, weekend and holiday status, business-day arithmetic and the currency",
            ToolOperation.Read, SideEffectKind.None, RiskTier.CognitiveOnly, "time", 5, 120, true))
    {
        ArgumentNullException.ThrowIfNull(options);
        _time = timeProvider ?? TimeProvider.System;
        _zone = FindZone(options.TimeZone ?? "UTC")
            ?? throw new ArgumentException($"get-time-context: unknown time zone '{options.TimeZone}' (use an IANA name such as Europe/Rome)");
        (_culture, _locale) = options.Locale is { } locale ? (FindCulture(locale), locale) : (CultureInfo.InvariantCulture, null);
        // An explicit currency must be one in use; otherwise it comes from the locale's region.
        // The invariant culture gives none.
        _currency = options.Currency is { } currency ? CheckCurrency(currency) : RegionCurrency(_culture);

        _weekend = [];
        // Weekend null means Saturday and Sunday; an empty list means no weekend days. Repeated
        // days collapse in the set.
        foreach (var day in options.Weekend ?? ["saturday", "sunday"])
        {
            _weekend.Add(ParseDay(day));
        }

        // With every day a weekend day, AddBusinessDays would never find a business day and would
        // loop forever.
        if (_weekend.Count == 7)
        {
            throw new ArgumentException("get-time-context: a weekend of all seven days leaves no business day");
        }

        foreach (var (date, name) in options.Holidays ?? [])
        {
            if (!DateOnly.TryParseExact(date, IsoDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            {
                throw new ArgumentException($"get-time-context: holiday date '{date}' is not YYYY-MM-DD");
            }

            // A date listed twice keeps the later name.
            _holidays[day] = string.IsNullOrWhiteSpace(name) ? "holiday" : name.Trim();
        }
    }

    public override string ResolveResource(GetTimeContextRequest request) => "time";

    public override Task<TimeContextResult> ExecuteAsync(GetTimeContextRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        var zone = _zone;
        if (!string.IsNullOrWhiteSpace(request.TimeZone))
        {
            // A per-request zone replaces only the zone; the locale, weekend and holidays stay as
            // configured.
            zone = FindZone(request.TimeZone.Trim())
                ?? throw new ToolExecutionException("get-time-context.invalid_time_zone",
                    $"unknown time zone '{request.TimeZone}'; use an IANA name such as Europe/Rome");
        }

        var now = TimeZoneInfo.ConvertTime(_time.GetUtcNow(), zone);
        // The date is taken from the clock time in the zone, not in UTC, e.g. 23:30 UTC in a
        // +02:00 zone is already the next day.
        var today = DateOnly.FromDateTime(now.DateTime);
        var date = LogicalDate(request.Date, today);

        string? businessDate = null;
        string? businessWeekday = null;
        if (request.AddBusinessDays is { } add)
        {
            if (Math.Abs(add) > MaxBusinessDays)
            {
                throw new ToolExecutionException("get-time-context.invalid_business_days",
                    $"addBusinessDays must lie between -{MaxBusinessDays} and {MaxBusinessDays}");
            }

            var target = AddBusinessDays(date, add);
            businessDate = target.ToString(IsoDate, CultureInfo.InvariantCulture);
            businessWeekday = _culture.DateTimeFormat.GetDayName(target.DayOfWeek);
        }

        // Weekend and holiday status describe the logical date, which may differ from today.
        var holiday = _holidays.GetValueOrDefault(date);
        var weekend = _weekend.Contains(date.DayOfWeek);
        var offset = now.Offset;
        return Task.FromResult(new TimeContextResult(
            now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
            zone.Id,
            (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString(@"hh\:mm", CultureInfo.InvariantCulture),
            date.ToString(IsoDate, CultureInfo.InvariantCulture),
            _culture.DateTimeFormat.GetDayName(date.DayOfWeek),
            _culture.DateTimeFormat.GetMonthName(date.Month),
            weekend,
            holiday,
            !weekend && holiday is null,
            request.AddBusinessDays,
            businessDate,
            businessWeekday,
            _locale,
            _currency));
    }

    /// <summary>Steps a day at a time, counting only days that are neither weekend nor holiday; 0 keeps the date.</summary>
    private DateOnly AddBusinessDays(DateOnly date, int days)
    {
        // The sign gives the direction; 0 skips the loop and keeps the date.
        var step = Math.Sign(days);
        for (var left = Math.Abs(days); left > 0;)
        {
            date = date.AddDays(step);
            if (!_weekend.Contains(date.DayOfWeek) && !_holidays.ContainsKey(date))
            {
                left--;
            }
        }

        return date;
    }

    /// <summary>
    /// The keywords are trimmed and case-insensitive; any other text must be exactly YYYY-MM-DD.
    /// </summary>
    private static DateOnly LogicalDate(string? text, DateOnly today) => text?.Trim().ToLowerInvariant() switch
    {
        null or "" or "today" => today,
        "yesterday" => today.AddDays(-1),
        "tomorrow" => today.AddDays(1),
        var other => DateOnly.TryParseExact(other, IsoDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : throw new ToolExecutionException("get-time-context.invalid_date",
                $"date '{text}' is not today, yesterday, tomorrow or YYYY-MM-DD"),
    };

    private static TimeZoneInfo? FindZone(string id)
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(id);
        }
        catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException or ArgumentException)
        {
            return null;
        }
    }

    private static CultureInfo FindCulture(string name)
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(name, predefinedOnly: true);
            // The invariant culture is refused as a locale, so a set locale always names a real
            // culture.
            return culture.Name.Length > 0 ? culture : throw new CultureNotFoundException(nameof(name), name, "the invariant culture has no tag");
        }
        catch (CultureNotFoundException)
        {
            throw new ArgumentException($"get-time-context: unknown locale '{name}' (use a BCP-47 tag such as en-GB or fr-FR)");
        }
    }

    private static string CheckCurrency(string code)
    {
        var upper = code.Trim().ToUpperInvariant();
        // A code counts as in use only when it is the currency of some specific culture's region.
        // The scan covers every culture, so it runs only from the constructor.
        var known = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Select(c => RegionCurrency(c))
            .Any(c => c == upper);
        return known ? upper : throw new ArgumentException($"get-time-context: '{code}' is not an ISO-4217 currency code in use (e.g. EUR, USD, GBP)");
    }

    /// <summary>The currency of a specific culture's region; null for a neutral or invariant culture.</summary>
    private static string? RegionCurrency(CultureInfo culture)
    {
        // RegionInfo takes only a specific culture's name.
        if (culture.IsNeutralCulture || culture.Name.Length == 0)
        {
            return null;
        }

        try
        {
            return new RegionInfo(culture.Name).ISOCurrencySymbol;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static DayOfWeek ParseDay(string name)
    {
        var trimmed = name.Trim();
        foreach (var day in Enum.GetValues<DayOfWeek>())
        {
            var english = day.ToString();
            // Accepts the full English name or its first three letters, in any case, e.g. "SAT" or
            // "saturday".
            if (trimmed.Equals(english, StringComparison.OrdinalIgnoreCase) || trimmed.Equals(english[..3], StringComparison.OrdinalIgnoreCase))
            {
                return day;
            }
        }

        throw new ArgumentException($"get-time-context: weekend day '{name}' is not an English day name such as saturday or sun");
    }
}
