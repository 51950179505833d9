/*
 * Shows a picture whose URL is resolved to a local file by the app's IFileResolver service,
 * loading it in the background. Setting ImageUrl or MediaKind restarts the load: the previous
 * token is cancelled, a version counter is raised and the image is cleared. LoadAsync then
 * resolves and decodes the file away from the UI thread and posts the result to the Dispatcher.
 * The Dispatcher applies that result only if its captured version is still current, so a late
 * result for an older URL never replaces a newer one. IsImageLoaded is true only while Source
 * holds a successfully loaded bitmap.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Domain;

namespace NorbeTo.UserControls.Images
{
    public sealed class CachedImage : System.Windows.Controls.Image
    {
        /// <summary>
        /// Token source of the load in progress; StartLoad replaces it and CancelOngoingLoad
        /// cancels, disposes and clears it.
        /// </summary>
        private CancellationTokenSource? _loadCts;
        /// <summary>
        /// Raised once per load request; each LoadAsync captures its value and applies results only
        /// while it still matches, even if cancellation was not observed in time.
        /// </summary>
        private int _loadVersion;

        public static readonly DependencyProperty ImageUrlProperty =
            DependencyProperty.Register(nameof(ImageUrl), typeof(string), typeof(CachedImage),
                new PropertyMetadata(null, OnImageUrlChanged));

        /// <summary>
        /// Uses the same callback as ImageUrl, so changing the kind also reloads the current URL.
        /// </summary>
        public static readonly DependencyProperty MediaKindProperty =
            DependencyProperty.Register(nameof(MediaKind), typeof(MediaKind), typeof(CachedImage),
                new PropertyMetadata(MediaKind.Image, OnImageUrlChanged));

        /// <summary>
        /// Registered through a key so only this class can set IsImageLoaded.
        /// </summary>
        private static readonly DependencyPropertyKey IsImageLoadedPropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(IsImageLoaded), typeof(bool), typeof(CachedImage),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsImageLoadedProperty = IsImageLoadedPropertyKey.DependencyProperty;

        public string? ImageUrl
        {
            get => (string?)GetValue(ImageUrlProperty);
            set => SetValue(ImageUrlProperty, value);
        }

        public MediaKind MediaKind
        {
            get => (MediaKind)GetValue(MediaKindProperty);
            set => SetValue(MediaKindProperty, value);
        }

        public bool IsImageLoaded
        {
            get => (bool)GetValue(IsImageLoadedProperty);
            private set => SetValue(IsImageLoadedPropertyKey, value);
        }

        private static void OnImageUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CachedImage)d).StartLoad();
        }

        /// <summary>
        /// Order matters: the old load is cancelled and the version raised before the state is
        /// cleared. A null or whitespace URL therefore leaves the control empty with no load
        /// pending.
        /// </summary>
        private void StartLoad()
        {
            CancelOngoingLoad();
            var version = Interlocked.Increment(ref _loadVersion);
            ClearImageState();
            var url = ImageUrl;
            if (string.IsNullOrWhiteSpace(url))
                return;

            var cts = new CancellationTokenSource();
            _loadCts = cts;
            // Not awaited; LoadAsync handles its own exceptions, so nothing escapes this call.
            _ = LoadAsync(url, MediaKind, version, cts.Token);
        }

        private async Task LoadAsync(string url, MediaKind mediaKind, int version, CancellationToken ct)
        {
            try
            {
                var resolver = ResolveFileResolver();
                // ConfigureAwait(false) lets the rest run off the UI thread, which is why every
                // later change to Source goes through Dispatcher.InvokeAsync.
                var resolved = await resolver.ResolveAsync(url, mediaKind, false, ct).ConfigureAwait(false);
                if (resolved is null)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (version != _loadVersion) return;
                        ClearImageState();
                    });
                    return;
                }

                ct.ThrowIfCancellationRequested();
                // Skips decoding for a request that a newer StartLoad has already superseded.
                if (version != _loadVersion) return;

                // Decoded off the UI thread; the bitmap is frozen inside, so the Dispatcher thread
                // can use it.
                var bitmap = CreateBitmapImage(resolved.LocalPath);
                if (bitmap is null)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (version != _loadVersion) return;
                        ClearImageState();
                    });
                    return;
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    if (version != _loadVersion) return;
                    Source = bitmap;
                    IsImageLoaded = true;
                });
            }
            catch (OperationCanceledException) { }
            catch
            {
                // Cancellation is swallowed above because the StartLoad that cancelled has already
                // cleared the state. Any other failure clears the image if this request is still
                // current, including a missing service that surfaces as an exception inside the
                // try.
                await Dispatcher.InvokeAsync(() =>
                {
                    if (version != _loadVersion) return;
                    ClearImageState();
                });
            }
        }

        private void ClearImageState()
        {
            Source = null;
            IsImageLoaded = false;
        }

        /// <summary>
        /// Returns null for a blank path or a missing file. OnLoad reads the whole file during
        /// EndInit, so the file is not kept open, and Freeze makes the bitmap usable across
        /// threads.
        /// </summary>
        private static BitmapImage? CreateBitmapImage(string localPath)
        {
            if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
                return null;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(localPath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>
        /// Exceptions from Cancel or Dispose are ignored; the finally block clears the field in
        /// every case, so the next StartLoad starts clean.
        /// </summary>
        private void CancelOngoingLoad()
        {
            try
            {
                _loadCts?.Cancel();
                _loadCts?.Dispose();
            }
            catch { }
            finally
            {
                _loadCts = null;
            }
        }

        /// <summary>
        /// Uses the service provider on the App instance. If the service is not registered, the
        /// null result fails at ResolveAsync inside LoadAsync's catch-all, which just clears the
        /// image.
        /// </summary>
        private static IFileResolver ResolveFileResolver()
        {
            return (IFileResolver)((App)Application.Current).Services.GetService(typeof(IFileResolver))!;
        }
    }
}
