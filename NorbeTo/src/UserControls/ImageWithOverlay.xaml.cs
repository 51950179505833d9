/*
 * Wraps an image and an overlay as two object-typed dependency properties, ImageContent and
 * Overlay. Neither has a default value other than null or a change callback; how they are drawn is
 * left to the control's markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorbeTo.UserControls
{
    public partial class ImageWithOverlay : System.Windows.Controls.UserControl
    {
        public ImageWithOverlay()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Takes any object, so callers may pass a UI element or plain data.
        /// </summary>
        public static readonly DependencyProperty ImageContentProperty =
            DependencyProperty.Register(
                nameof(ImageContent),
                typeof(object),
                typeof(ImageWithOverlay),
                new PropertyMetadata(null));

        public static readonly DependencyProperty OverlayProperty =
            DependencyProperty.Register(
                nameof(Overlay),
                typeof(object),
                typeof(ImageWithOverlay),
                new PropertyMetadata(null));

        public object ImageContent
        {
            get => GetValue(ImageContentProperty);
            set => SetValue(ImageContentProperty, value);
        }

        public object Overlay
        {
            get => GetValue(OverlayProperty);
            set => SetValue(OverlayProperty, value);
        }
    }
}
