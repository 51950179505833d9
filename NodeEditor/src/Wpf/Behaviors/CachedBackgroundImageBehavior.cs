/*
 * Shows an image as a Border's Background, taken from an attached Source that may be an
 * ImageSource, a pack URI string, a local path or an HTTP URL, with the brush's Stretch and
 * Opacity driven by two more attached properties. Setting Source cancels any pending load for that
 * border through a CancellationTokenSource kept in a private attached property, then picks a
 * branch: direct use, a synchronous URI load, or an awaited lookup through ImageCachePaths and
 * ImageCacheResolver that ends by decoding the cached file. A branch that yields no image sets
 * Background to null. Stretch and Opacity changes patch the existing ImageBrush in place instead
 * of rebuilding it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NodeEditor.Wpf.Services;

namespace NodeEditor.Wpf.Behaviors
{
    public static class CachedBackgroundImageBehavior
    {
        /// <summary>
        /// Typed as object so a binding can supply either a ready ImageSource or any value whose
        /// invariant-culture string names an image.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached(
                "Source",
                typeof(object),
                typeof(CachedBackgroundImageBehavior),
                new PropertyMetadata(null, OnSourceChanged));

        public static readonly DependencyProperty StretchProperty =
            DependencyProperty.RegisterAttached(
                "Stretch",
                typeof(Stretch),
                typeof(CachedBackgroundImageBehavior),
                new PropertyMetadata(Stretch.UniformToFill, OnStretchChanged));

        public static readonly DependencyProperty OpacityProperty =
            DependencyProperty.RegisterAttached(
                "Opacity",
                typeof(double),
                typeof(CachedBackgroundImageBehavior),
                new PropertyMetadata(1.0, OnOpacityChanged));

        /// <summary>
        /// Holds the token source of a cached-path lookup for one border, so the next Source change
        /// can cancel it; it stays null until the local-path or HTTP branch starts one, and
        /// CancelPrevious clears it.
        /// </summary>
        private static readonly DependencyProperty LoadCtsProperty =
            DependencyProperty.RegisterAttached("LoadCts", typeof(CancellationTokenSource), typeof(CachedBackgroundImageBehavior), new PropertyMetadata(null));

        public static void SetSource(DependencyObject element, object value)
            => element.SetValue(SourceProperty, value);

        public static object GetSource(DependencyObject element)
            => element.GetValue(SourceProperty);

        public static void SetStretch(DependencyObject element, Stretch value)
            => element.SetValue(StretchProperty, value);

        public static Stretch GetStretch(DependencyObject element)
            => (Stretch)element.GetValue(StretchProperty);

        public static void SetOpacity(DependencyObject element, double value)
            => element.SetValue(OpacityProperty, value);

        public static double GetOpacity(DependencyObject element)
            => (double)element.GetValue(OpacityProperty);

        private static void SetLoadCts(DependencyObject element, CancellationTokenSource value)
            => element.SetValue(LoadCtsProperty, value);

        private static CancellationTokenSource GetLoadCts(DependencyObject element)
            => (CancellationTokenSource)element.GetValue(LoadCtsProperty);

        private static void OnOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Border border)
                return;

            // The change may arrive off the UI thread, so the handler re-enters itself on the
            // border's dispatcher, where Background is read and changed.
            if (!border.Dispatcher.CheckAccess())
            {
                border.Dispatcher.Invoke(() => OnOpacityChanged(border, e));
                return;
            }

            // Only an existing ImageBrush is updated; if no image has loaded yet, CreateBrush
            // picks up the current value when it builds the brush.
            if (border.Background is ImageBrush brush)
                brush.Opacity = GetOpacity(border);
        }

        private static void OnStretchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Border border)
                return;

            if (!border.Dispatcher.CheckAccess())
            {
                border.Dispatcher.Invoke(() => OnStretchChanged(border, e));
                return;
            }

            if (border.Background is ImageBrush brush)
                brush.Stretch = GetStretch(border);
        }

        private static async void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Border border)
                return;

            // Cancelling first keeps a slower earlier load from overwriting a newer Source: if
            // call A is awaiting with token 1 and call B arrives, B cancels token 1, and when A
            // resumes its IsCancellationRequested check returns before touching Background.
            CancelPrevious(border);

            var value = e.NewValue;
            if (value is null)
            {
                border.Background = null;
                return;
            }

            if (value is ImageSource imgSource)
            {
                border.Background = CreateBrush(imgSource, border);
                return;
            }

            // Any other value is reduced to its invariant-culture string; an empty or
            // whitespace-only result clears the background.
            var src = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(src))
            {
                border.Background = null;
                return;
            }

            // Strings that IsPackUri accepts are loaded synchronously, with no cache lookup and no
            // token source.
            if (ImageCachePaths.IsPackUri(src))
            {
                border.Background = CreateBrush(TryLoadFromUri(src), border);
                return;
            }

            if (ImageCachePaths.TryGetLocalPath(src, out var localPath))
            {
                var cts = new CancellationTokenSource();
                SetLoadCts(border, cts);
                try
                {
                    // An existing cache copy is used when found; only otherwise is the resolver
                    // awaited, with the token that a later Source change can cancel.
                    var cached = ImageCachePaths.TryResolveExistingCachePath(src);
                    if (string.IsNullOrWhiteSpace(cached))
                        cached = await ImageCacheResolver.GetCachedPathAsync(src, cts.Token);
                    if (cts.IsCancellationRequested) return;

                    // With no cache path, the original local file is decoded directly, so a local
                    // image can still show when caching yields nothing.
                    if (string.IsNullOrWhiteSpace(cached))
                    {
                        if (ImageCachePaths.TryGetLocalPath(src, out var p))
                            border.Background = CreateBrush(TryLoadFromFile(p), border);
                        else
                            border.Background = null;
                        return;
                    }

                    // Decoding and the Background assignment run on the border's dispatcher; a
                    // failed decode gives a null brush and so an empty background.
                    border.Dispatcher.Invoke(() =>
                    {
                        var img = TryLoadFromFile(cached);
                        border.Background = CreateBrush(img, border);
                        if (border.Background is ImageBrush b)
                        {
                            b.Opacity = GetOpacity(border);
                            b.Stretch = GetStretch(border);
                        }
                    });
                }
                catch (Exception)
                {
                }
                return;
            }

            // HTTP sources follow the same cache lookup but have no direct fallback: without a
            // cached file the background is cleared.
            if (ImageCachePaths.IsHttpUrl(src))
            {
                var cts = new CancellationTokenSource();
                SetLoadCts(border, cts);
                try
                {
                    var cached = ImageCachePaths.TryResolveExistingCachePath(src);
                    if (string.IsNullOrWhiteSpace(cached))
                        cached = await ImageCacheResolver.GetCachedPathAsync(src, cts.Token);
                    if (cts.IsCancellationRequested) return;

                    if (string.IsNullOrWhiteSpace(cached))
                    {
                        border.Background = null;
                        return;
                    }

                    border.Dispatcher.Invoke(() =>
                    {
                        var img = TryLoadFromFile(cached);
                        border.Background = CreateBrush(img, border);
                        if (border.Background is ImageBrush b)
                        {
                            b.Opacity = GetOpacity(border);
                            b.Stretch = GetStretch(border);
                        }
                    });
                }
                catch (Exception)
                {
                }
                return;
            }

            // A string matching none of the recognised forms clears the background.
            border.Background = null;
        }

        /// <summary>
        /// Cancels and disposes the previous token source and clears the slot, so a border never
        /// holds two token sources at once.
        /// </summary>
        private static void CancelPrevious(Border border)
        {
            var old = GetLoadCts(border);
            if (old is not null)
            {
                old.Cancel();
                old.Dispose();
                SetLoadCts(border, null);
            }
        }

        /// <summary>
        /// Returning null for a null image lets callers assign the result straight to Background;
        /// the brush starts centred, with the border's current Stretch and Opacity.
        /// </summary>
        private static Brush? CreateBrush(ImageSource? img, Border border)
        {
            if (img is null) return null;
            return new ImageBrush(img)
            {
                Stretch = GetStretch(border),
                AlignmentX = global::System.Windows.Media.AlignmentX.Center,
                AlignmentY = global::System.Windows.Media.AlignmentY.Center,
                Opacity = GetOpacity(border)
            };
        }

        private static ImageSource? TryLoadFromFile(string localPath)
        {
            try
            {
                // FileShare.ReadWrite lets the file open while another writer still holds it; the
                // OnLoad cache option decodes all pixels before the stream is disposed at the end
                // of the block.
                using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var frame = BitmapDecoder
                    .Create(fs, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad)
                    .Frames[0];
                // Freezing makes the frame immutable and usable from any thread.
                frame.Freeze();
                return frame;
            }
            catch (Exception)
            {
                // Any open or decode failure, including a missing file, yields null and therefore
                // no background.
                return null;
            }
        }

        private static ImageSource? TryLoadFromUri(string uriString)
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.CacheOption = BitmapCacheOption.OnLoad;
                // IgnoreImageCache bypasses WPF's in-memory image cache, so the same URI is
                // decoded afresh on each load.
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                // UriKind.Absolute makes a relative string throw, which the catch turns into null.
                img.UriSource = new Uri(uriString, UriKind.Absolute);
                img.EndInit();
                img.Freeze();
                return img;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
