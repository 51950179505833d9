/*
 * Makes a MediaElement a muted, looping player driven by a string URI. Each SourceUri change
 * switches the element to manual control, detaches earlier handlers, and, only for a valid
 * absolute URI, sets Source and hooks Loaded, Unloaded and MediaEnded. Loaded and MediaEnded lead
 * to Play, and Unloaded stops playback.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NorbeTo.Attached;

public static class LoopingMediaElementAssist
{
    public static readonly DependencyProperty SourceUriProperty =
        DependencyProperty.RegisterAttached(
            "SourceUri",
            typeof(string),
            typeof(LoopingMediaElementAssist),
            new PropertyMetadata(null, OnSourceUriChanged));

    public static string GetSourceUri(DependencyObject obj)
    {
        return (string)obj.GetValue(SourceUriProperty);
    }

    public static void SetSourceUri(DependencyObject obj, string value)
    {
        obj.SetValue(SourceUriProperty, value);
    }

    private static void OnSourceUriChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if ((d as MediaElement) is not { } mediaElement)
            return;

        // With manual behaviors, playback follows only the explicit Play and Stop calls here;
        // volume 0 keeps the loop silent.
        mediaElement.LoadedBehavior = MediaState.Manual;
        mediaElement.UnloadedBehavior = MediaState.Manual;
        mediaElement.Volume = 0;

        // Removing the handlers first keeps them from stacking across repeated changes; a rejected
        // value leaves none attached.
        mediaElement.Loaded -= MediaElement_Loaded;
        mediaElement.Unloaded -= MediaElement_Unloaded;
        mediaElement.MediaEnded -= MediaElement_MediaEnded;

        // Null, blank or relative values such as "clips/a.mp4" clear Source and stop here.
        if (e.NewValue is not string value || string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            mediaElement.Source = null;
            return;
        }

        mediaElement.Source = uri;
        mediaElement.Loaded += MediaElement_Loaded;
        mediaElement.Unloaded += MediaElement_Unloaded;
        mediaElement.MediaEnded += MediaElement_MediaEnded;

        // An element already loaded won't raise Loaded for this change, so playback starts
        // directly.
        if (mediaElement.IsLoaded)
            Play(mediaElement);
    }

    private static void MediaElement_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is MediaElement mediaElement)
            Play(mediaElement);
    }

    private static void MediaElement_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not MediaElement mediaElement)
            return;

        mediaElement.Stop();
    }

    private static void MediaElement_MediaEnded(object sender, RoutedEventArgs e)
    {
        if (sender is not MediaElement mediaElement)
            return;

        // Rewinding to zero before Play restarts the clip from its beginning, which forms the
        // loop.
        mediaElement.Position = TimeSpan.Zero;
        Play(mediaElement);
    }

    private static void Play(MediaElement mediaElement)
    {
        // Any exception thrown by Play is swallowed, so the element just stays still.
        try
        {
            mediaElement.Play();
        }
        catch
        {
        }
    }
}
