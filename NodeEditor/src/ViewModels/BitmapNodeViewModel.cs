/*
 * Backs a node that shows a bitmap with an optional caption and center icon, on the fixed dark
 * base colour, at layer 0 and with no border effect. Every bitmap passes through FreezeForUi
 * before it is stored, and each property notifies only on a real change.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NodeEditor.Enums;
using NodeEditor.Wpf.Enums;

namespace NodeEditor.ViewModels
{
    public sealed class BitmapNodeViewModel : NodeViewModel
    {
        private BitmapSource? _bitmap;

        public BitmapNodeViewModel(
            Guid id,
            string innerText,
            double width,
            double height,
            BitmapSource? bitmap,
            IEnumerable<PortViewModel> ports,
            NodeIcon centerIcon = NodeIcon.None,
            bool isHidden = false,
            object? payload = null,
            bool canResize = false,
            double minWidth = 20,
            double minHeight = 20,
            double maxWidth = 600,
            double maxHeight = 600)
            : base(
                  id,
                  width,
                  height,
                  new SolidColorBrush((Color)ColorConverter.ConvertFromString("#252525")),
                  ports,
                  isHidden,
                  canResize,
                  minWidth,
                  minHeight,
                  maxWidth,
                  maxHeight,
                  zIndex: 0,
                  borderEffect: NodeBorderEffect.None)
        {
            // These run after the base constructor, so each assignment raises PropertyChanged on
            // an already built node.
            InnerText = innerText;
            Bitmap = bitmap;
            CenterIcon = centerIcon;
            Payload = payload;
        }
        private string _innerText;
        private NodeIcon _centerIcon;
        /// <summary>
        /// Freezing makes a WPF bitmap immutable and usable from threads other than the one that
        /// created it. Null and already frozen bitmaps come back unchanged, and one that cannot be
        /// frozen is stored as is, still unfrozen. The same instance is always returned.
        /// </summary>
        private static BitmapSource? FreezeForUi(BitmapSource? bitmap)
        {
            if (bitmap is null || bitmap.IsFrozen)
                return bitmap;

            if (bitmap.CanFreeze)
                bitmap.Freeze();

            return bitmap;
        }
        public string InnerText
        {
            get => _innerText;
            set => Set(ref _innerText, value);
        }

        public NodeIcon CenterIcon
        {
            get => _centerIcon;
            set => Set(ref _centerIcon, value);
        }
        public BitmapSource? Bitmap
        {
            get => _bitmap;
            set => Set(ref _bitmap, FreezeForUi(value));
        }
        /// <summary>
        /// Plain auto-property: changing Payload raises no notification.
        /// </summary>
        public object? Payload { get; set; }

        /// <summary>
        /// Compares with default equality and skips equal values. For Bitmap the comparison sees
        /// the instance after freezing.
        /// </summary>
        private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }

    }
}
