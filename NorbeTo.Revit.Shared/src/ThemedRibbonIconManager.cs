/*
 * Keeps the large images of registered Revit ribbon push buttons matched to the current UI theme.
 * Add records a button with an icon name, Start applies the current theme's icons and subscribes
 * to ThemeChanged to reapply them, and Stop unsubscribes. Each pass reloads every image from PNGs
 * embedded in the assembly that defines Common.OperationType. Buttons added after Start get no
 * icon until the next theme change.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace NorbeTo.Revit.Shared
{
    internal sealed class ThemedRibbonIconManager
    {
        private const string ResourcePrefix = "NorbeTo.Revit.Common.Resources";
        /// <summary>
        /// Duplicates are kept, so a button added twice is set twice, the last binding winning.
        /// </summary>
        private readonly List<IconBinding> _bindings = new List<IconBinding>();

        public void Add(PushButton button, string iconName)
        {
            _bindings.Add(new IconBinding(button, iconName));
        }

        public void Start(UIControlledApplication application)
        {
            // Applying before subscribing gives buttons icons at startup instead of after the
            // first theme change.
            ApplyCurrentTheme();
            application.ThemeChanged += OnThemeChanged;
        }

        public void Stop(UIControlledApplication application)
        {
            application.ThemeChanged -= OnThemeChanged;
        }

        private void OnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            ApplyCurrentTheme();
        }

        private void ApplyCurrentTheme()
        {
            // Any theme other than Dark falls back to the light icons.
            var themeName = UIThemeManager.CurrentTheme == UITheme.Dark ? "dark" : "light";
            foreach (var binding in _bindings)
            {
                // For icon "Save" with the dark theme this builds
                // "NorbeTo.Revit.Common.Resources.Save_dark.png"; both light and dark files must
                // be embedded for every added icon.
                var resourceName = ResourcePrefix + "." + binding.IconName + "_" + themeName + ".png";
                binding.Button.LargeImage = GetResourceImage(resourceName);
            }
        }

        private static BitmapImage GetResourceImage(string resourceName)
        {
            using (var stream = typeof(Common.OperationType).Assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    // There is no catch in the loop, so buttons after the failing one keep their
                    // old images.
                    throw new InvalidOperationException("Could not find the " + resourceName + " icon resource.");
                }

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.StreamSource = stream;
                // OnLoad reads the whole stream during EndInit, so the bitmap stays usable after
                // the using block disposes the stream.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                bitmap.Freeze();
                return bitmap;
            }
        }

        private sealed class IconBinding
        {
            public IconBinding(PushButton button, string iconName)
            {
                Button = button;
                IconName = iconName;
            }

            public PushButton Button { get; }
            public string IconName { get; }
        }
    }
}
