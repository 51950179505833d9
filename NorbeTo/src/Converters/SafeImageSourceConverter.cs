using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace NorbeTo.Converters
{
    /// <summary>
    /// Converts a path (string or Uri) to a <see cref="BitmapImage"/>.
    /// 
    /// Notes:
    /// - If the input is null or empty and a fallback is desired, this converter can return a placeholder image.
    /// - If the input cannot be converted (including reading the image), it returns a placeholder image.
    /// - For file paths, it checks the file exists before loading.
    /// </summary>
    public sealed class SafeImageSourceConverter : IValueConverter
    {
        /// <summary>
        /// Pack URI into this assembly's resources; the placeholder is loaded through the same path
        /// as any other image.
        /// </summary>
        private static readonly Uri Placeholder = new(
            "pack://application:,,,/NorbeTo;component/resource/images/loading_placeholder.png",
            UriKind.Absolute);

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The placeholder is shown unless the parameter turns it off; a parameter that cannot
            // be parsed keeps it on.
            var useFallback = ParseBoolParameter(parameter, defaultValue: true);

            // Null / empty => placeholder (or null)
            if (value is null || (value is string s && string.IsNullOrWhiteSpace(s)))
            {
                return useFallback ? LoadSafe(Placeholder) : null;
            }

            // Normalize string paths into Uri (works for local file paths and pack URIs)
            Uri? uri = value switch
            {
                string str => TryMakeUri(str),
                Uri u => u,
                _ => null
            };

            if (uri is null)
            {
                return useFallback ? LoadSafe(Placeholder) : null;
            }

            // If it's a file URI, make sure the file exists
            if (uri.IsAbsoluteUri && uri.IsFile && !File.Exists(uri.LocalPath))
            {
                return useFallback ? LoadSafe(Placeholder) : null;
            }

            // Try loading the image
            var image = LoadSafeOrNull(uri);
            if (image is null)
            {
                return useFallback ? LoadSafe(Placeholder) : null;
            }

            return image;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => Binding.DoNothing;

        private static BitmapImage? LoadSafeOrNull(Uri source)
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = source;
                // OnLoad reads the whole image during EndInit, so errors are raised inside this
                // try block and no file handle stays open afterwards.
                img.CacheOption = BitmapCacheOption.OnLoad; // lets us modify/wait for completion
                // Skips the shared image cache so that a file changed at the same path is read
                // again.
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.EndInit();

                // Freezing lets the image be used from threads other than the one that created it.
                if (img.CanFreeze)
                {
                    img.Freeze();
                }

                return img;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike LoadSafeOrNull, this never returns null: a placeholder that fails to load becomes
        /// an empty frozen image.
        /// </summary>
        private static BitmapImage LoadSafe(Uri source)
        {
            try
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.UriSource = source;
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                img.EndInit();

                if (img.CanFreeze)
                {
                    img.Freeze();
                }

                return img;
            }
            catch (Exception)
            {
                // As a final fallback, return an empty BitmapImage (prevents binding errors downstream).
                var empty = new BitmapImage();
                empty.Freeze();
                return empty;
            }
        }

        private static Uri? TryMakeUri(string s)
        {
            // Absolute URI (e.g., https://..., pack://...)
            if (Uri.TryCreate(s, UriKind.Absolute, out var abs))
            {
                return abs;
            }

            // Relative URI (should be absolute for WPF typically), but returning it lets callers decide.
            return new Uri(s, UriKind.RelativeOrAbsolute);
        }

        private static bool ParseBoolParameter(object? parameter, bool defaultValue)
        {
            if (parameter is null) return defaultValue;

            if (parameter is bool b) return b;

            // A bool string is tried before an int string, so "True" and "1" both enable the
            // fallback and "0" disables it.
            if (parameter is string s && bool.TryParse(s, out var parsed)) return parsed;

            if (parameter is string s2 && int.TryParse(s2, out var i)) return i != 0;

            if (parameter is int ii) return ii != 0;

            return defaultValue;
        }
    }
}
