/*
 * Tutorial resources are grouped under titled sections: each group owns an observable item list,
 * and each item is immutable after construction.
 */
using System;

namespace NorbeTo.Models;

public sealed class TutorialResourceGroup
{
    public TutorialResourceGroup(string title) => Title = title;
    public string Title { get; }
    /// <summary>
    /// Starts empty and is get-only, so callers fill this same collection and bindings see each
    /// addition.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<TutorialResourceItem> Items { get; } = [];
}
public sealed class TutorialResourceItem
{
    public TutorialResourceItem(string title, string imageSource, Uri link, string? videoName = null, TimeSpan? duration = null)
    {
        Title = title;
        ImageSource = imageSource;
        Link = link;
        VideoName = videoName;
        Duration = duration;
    }

    public string Title { get; }
    public string ImageSource { get; }
    public Uri Link { get; }
    public string? VideoName { get; }
    public TimeSpan? Duration { get; }
    /// <summary>
    /// Formats as minutes:seconds with minutes not capped at 59; for example, 1h 5m 7s gives 65:07,
    /// and the result is null when there is no duration.
    /// </summary>
    public string? DurationText => Duration.HasValue ? $"{(int)Duration.Value.TotalMinutes}:{Duration.Value.Seconds:D2}" : null;
}
