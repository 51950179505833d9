using System.Globalization;
using NorbeTo.Core.ClientConfiguration;

namespace NorbeTo.ViewModels.Account;

/// <summary>Naming for the free engines in an offer window.</summary>
public sealed class EngineNames
{
    private EngineNames(string text, bool isPlural)
    {
        Text = text;
        IsPlural = isPlural;
    }

    public string Text { get; }

    /// <summary>Whether the Text renders as a plural, eg "CogVideoX and Wan" is, "CogVideoX, Wan and HunyuanVideo" are (drives the verb in the copy).</summary>
    public bool IsPlural { get; }

    public static EngineNames From(IEnumerable<string> names)
    {
        // Duplicates are dropped and names sorted ordinally, so the text is the same whatever
        // order the catalogue gives; eg ["Wan", "CogVideoX", "Wan"] becomes "CogVideoX and Wan".
        var list = names.Distinct().Order(StringComparer.Ordinal).ToList();

        // Empty input gives an empty, singular text; one name stands alone; three or more get
        // commas with "and" only before the last.
        return list.Count <= 1
            ? new(list.SingleOrDefault() ?? "", false)
            : new(string.Join(", ", list.Take(list.Count - 1)) + " and " + list[^1], true);
    }
}

/// <summary>
/// One shared warm free offer window, as banner copy: a title naming the free engines, a sentence giving the
/// offer end, and a short time left.
/// </summary>
public sealed class EngineOfferBannerViewModel
{
    private EngineOfferBannerViewModel(string title, string message, string timeLeft)
    {
        Title = title;
        Message = message;
        TimeLeft = timeLeft;
    }

    public string Title { get; }

    public string Message { get; }

    public string TimeLeft { get; }

    /// <summary>One banner per distinct end after <paramref name="utcNow"/>, grouping the free engines whose window ends then. Ended and locked engines give none.</summary>
    /// <param name="engines">The engine catalogue.</param>
    /// <param name="utcNow">The current time.</param>
    /// <param name="timeZone">The zone the end is shown in.</param>
    public static IReadOnlyList<EngineOfferBannerViewModel> CreateAll(IEnumerable<ClientInferenceEngineResponse> engines, DateTime utcNow, TimeZoneInfo timeZone)
    {
        // Engines are grouped on the exact end instant, so two windows one second apart give two
        // banners; banners come out soonest end first.
        return engines
            .Where(engine => engine is { IsFree: true, IsLocked: false, FreeUntil: not null })
            .Select(engine => (engine.Name, Ends: AsUtc(engine.FreeUntil!.Value)))
            .Where(engine => engine.Ends > utcNow)
            .GroupBy(engine => engine.Ends)
            .OrderBy(offer => offer.Key)
            .Select(offer =>
            {
                var names = EngineNames.From(offer.Select(engine => engine.Name));
                var title = BuildTitle(names);
                var message = "Unlimited generations, no credits taken. Ends " + FormatEnd(offer.Key, timeZone) + ".";

                return new EngineOfferBannerViewModel(title, message, FormatTimeLeft(offer.Key - utcNow));
            })
            .ToList();
    }

    private static DateTime AsUtc(DateTime time) => time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : DateTime.SpecifyKind(time, DateTimeKind.Utc);

    /// <summary>Day and month with a 24 hour time in the chosen zone, eg "Sun 7 Sep, 23:59".</summary>
    private static string FormatEnd(DateTime endsUtc, TimeZoneInfo timeZone) => TimeZoneInfo.ConvertTimeFromUtc(endsUtc, timeZone).ToString("ddd d MMM, HH:mm", CultureInfo.InvariantCulture);

    private static string BuildTitle(EngineNames engineNames) => engineNames.Text + (engineNames.IsPlural ? " are free for you" : " is free for you");

    /// <summary>A short counter to the end; collapses to minutes below an hour.</summary>
    private static string FormatTimeLeft(TimeSpan left)
    {
        // Only whole units count; eg 1 day 0 hours 40 minutes shows "1d left", and 2 hours 59
        // minutes shows "2h left".
        if (left.Days > 0)
        {
            return left.Hours > 0 ? $"{left.Days}d {left.Hours}h left" : $"{left.Days}d left";
        }

        // Under a minute still shows "1m left", so a live offer never reads as zero.
        return left.Hours > 0 ? $"{left.Hours}h left" : $"{Math.Max(1, left.Minutes)}m left";
    }
}
