/*
 * Shows two media sources for comparison. It uses a video comparison view when either side is a
 * video and an image crop view otherwise. Setting Left or Right fires OnSourceChanged, which
 * rebuilds the content through RefreshContent. The constructor runs that method once with both
 * sides null, so the empty image view is shown at first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using NorbeTo.Domain;

namespace NorbeTo.UserControls.Compare;

public sealed record CompareMediaSource(
    string LocalPath,
    MediaKind MediaKind,
    string Label);

public sealed class MediaCompareControl : UserControl
{
    public static readonly DependencyProperty LeftProperty =
        DependencyProperty.Register(nameof(Left), typeof(CompareMediaSource), typeof(MediaCompareControl), new PropertyMetadata(null, OnSourceChanged));

    public static readonly DependencyProperty RightProperty =
        DependencyProperty.Register(nameof(Right), typeof(CompareMediaSource), typeof(MediaCompareControl), new PropertyMetadata(null, OnSourceChanged));

    private readonly ImageCropControl _images = new();
    /// <summary>
    /// Created on the first video source, then kept and reused. When the sources switch back to
    /// images it gets null sources instead of being discarded.
    /// </summary>
    private VideoCompareControl? _videos;

    public CompareMediaSource? Left
    {
        get => (CompareMediaSource?)GetValue(LeftProperty);
        set => SetValue(LeftProperty, value);
    }

    public CompareMediaSource? Right
    {
        get => (CompareMediaSource?)GetValue(RightProperty);
        set => SetValue(RightProperty, value);
    }

    public MediaCompareControl()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        RefreshContent();
    }

    /// <summary>
    /// Resets only the image view. The video view is left as it is.
    /// </summary>
    public void ResetView()
    {
        _images.ResetView();
    }

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((MediaCompareControl)d).RefreshContent();
    }

    private void RefreshContent()
    {
        // One video side is enough to switch both sides to the video view, so a video paired with
        // an image is shown there too.
        if (Left?.MediaKind == MediaKind.Video || Right?.MediaKind == MediaKind.Video)
        {
            // Drops the bitmaps from the hidden image view while the video view is showing.
            _images.ImageSource = null;
            _images.SecondImage = null;
            _videos ??= new VideoCompareControl();
            _videos.SetSources(Left, Right);
            Content = _videos;
            return;
        }

        // Hands the video view null sources when the content returns to images.
        _videos?.SetSources(null, null);
        _images.LeftLabelText = Left?.Label;
        _images.RightLabelText = Right?.Label;
        _images.ImageSource = LoadImage(Left);
        _images.SecondImage = LoadImage(Right);
        Content = _images;
    }

    /// <summary>
    /// A null source passes a null path to the converter. Whatever the converter returns, null
    /// included, is cast and returned as the bitmap.
    /// </summary>
    internal static BitmapSource? LoadImage(CompareMediaSource? source)
    {
        return (BitmapSource?)new Converters.SafeImageSourceConverter().Convert(
            source?.LocalPath,
            typeof(BitmapSource),
            null,
            System.Globalization.CultureInfo.InvariantCulture);
    }
}
