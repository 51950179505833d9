/*
 * Holds the display data for a media node: name, subname, info, inner text, image URL, media kind,
 * top and center icons, a processing flag and an untyped payload. The constructor passes geometry,
 * colour, ports and flags to NodeViewModel and then fills these properties. Each of them notifies
 * only when its value changes. Set is protected so derived classes can add notifying properties
 * the same way.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using NodeEditor.Enums;
using NodeEditor.Wpf.Enums;


namespace NodeEditor.ViewModels
{
    public class MediaNodeViewModel : NodeViewModel
    {
        /// <summary>
        /// The z-index is left at the base default of 0, while borderEffect is passed by name. The
        /// size defaults here (20 to 600 in each dimension, resizing off) match NodeViewModel's own
        /// parameter defaults.
        /// </summary>
        public MediaNodeViewModel(
            Guid id,
            string name,
            string subname,
            string info,
            string innerText,
            double width,
            double height,
            string imageUrl,
            SolidColorBrush color,
            IEnumerable<PortViewModel> ports,
            MediaKind mediaKind = MediaKind.Unknown,
            NodeBorderEffect borderEffect = NodeBorderEffect.None,
            bool isHidden = false,
            object? payload = null,
            NodeIcon topIcon = NodeIcon.None,
            NodeIcon centerIcon = NodeIcon.None,
            bool canResize = false,
            double minWidth = 20,
            double minHeight = 20,
            double maxWidth = 600,
            double maxHeight = 600)
            : base(id, width, height, color, ports, isHidden, canResize, minWidth, minHeight, maxWidth, maxHeight, borderEffect: borderEffect)
        {
            // These are assigned after the base constructor has built the node, so each runs
            // through Set and may raise PropertyChanged.
            Name = name;
            Subname = subname;
            Info = info;
            InnerText = innerText;
            ImageUrl = imageUrl;
            MediaKind = mediaKind;
            Payload = payload;
            TopIcon = topIcon;
            CenterIcon = centerIcon;
        }
        private MediaKind _mediaKind = MediaKind.Unknown;
        private string? _name;
        private string? _subname;
        private string? _info;
        private string? _innerText;
        private string? _imageUrl;
        private bool _isProcessing;
        private NodeIcon _topIcon;
        private NodeIcon _centerIcon;
        public string? Name
        {
            get => _name;
            set => Set(ref _name, value);
        }

        public string? Subname
        {
            get => _subname;
            set => Set(ref _subname, value);
        }

        public string? Info
        {
            get => _info;
            set => Set(ref _info, value);
        }

        public string? InnerText
        {
            get => _innerText;
            set => Set(ref _innerText, value);
        }

        public string? ImageUrl
        {
            get => _imageUrl;
            set => Set(ref _imageUrl, value);
        }

        /// <summary>
        /// The constructor does not set this, so a new node starts with IsProcessing false.
        /// </summary>
        public bool IsProcessing
        {
            get => _isProcessing;
            set => Set(ref _isProcessing, value);
        }

        public NodeIcon TopIcon
        {
            get => _topIcon;
            set => Set(ref _topIcon, value);
        }

        public NodeIcon CenterIcon
        {
            get => _centerIcon;
            set => Set(ref _centerIcon, value);
        }
        public MediaKind MediaKind
        {
            get => _mediaKind;
            set => Set(ref _mediaKind, value);
        }
        /// <summary>
        /// Auto-property without notification, so replacing the payload does not update bindings.
        /// </summary>
        public object? Payload { get; set; }

        /// <summary>
        /// Uses default equality for each type: strings compare by content and enums by value, so
        /// reassigning identical text raises nothing.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return;
            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
