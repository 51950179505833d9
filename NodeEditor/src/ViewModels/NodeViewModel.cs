/*
 * Forms the shared base for nodes: identity, creation time, position, size with limits, layering,
 * colour, border effect, selection and visibility, plus an observable port list. Width and Height
 * are always clamped to the current limits, and changing a limit re-clamps the stored size. Two
 * filtered views split Ports into inputs and outputs. Watching the collection and each port's Type
 * keeps those views and their counts current.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using NodeEditor.ViewModels.Common;
using NodeEditor.Wpf.Services;
using NodeEditor.ViewModels.Editor;
using NodeEditor.Enums;
using NodeEditor.Wpf.Enums;


namespace NodeEditor.ViewModels
{
    public abstract class NodeViewModel : BaseViewModel
    {
        private static readonly Random Random = new Random();

        public Guid Id { get; }
        public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
        public ObservableCollection<PortViewModel> Ports { get; } = new();
        public ICollectionView InputPorts { get; }
        public ICollectionView OutputPorts { get; }
        /// <summary>
        /// Random.Next's upper bound is exclusive, so a new node starts at whole-number coordinates
        /// from 10 to 99 on each axis until X and Y are set.
        /// </summary>
        private double _x = Random.Next(10, 100);
        private double _y = Random.Next(10, 100);
        private bool _isHidden;
        private bool _isSelected;
        private double _minWidth = 80;
        private double _minHeight = 80;
        private double _maxWidth = 600;
        private double _maxHeight = 600;
        private double _width = 150;
        private double _height = 150;
        private bool _canResize;
        private int _zIndex;
        private NodeBorderEffect _borderEffect;
        private SolidColorBrush _color = new((Color)ColorConverter.ConvertFromString("#252525"));

        public bool IsHidden
        {
            get => _isHidden;
            set => SetField(ref _isHidden, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }

        public double X
        {
            get => _x;
            set => SetField(ref _x, value);
        }

        public double Y
        {
            get => _y;
            set => SetField(ref _y, value);
        }

        public bool CanResize
        {
            get => _canResize;
            set => SetField(ref _canResize, value);
        }

        public double MinWidth
        {
            get => _minWidth;
            set
            {
                // Writing Width to itself reruns the clamp against the new limit. Example: with
                // Width at 150, setting MaxWidth to 100 gives Width 100. An unchanged limit
                // returns before this step.
                if (!SetField(ref _minWidth, value)) return;
                Width = Width;
            }
        }

        public double MinHeight
        {
            get => _minHeight;
            set
            {
                if (!SetField(ref _minHeight, value)) return;
                Height = Height;
            }
        }

        public double MaxWidth
        {
            get => _maxWidth;
            set
            {
                if (!SetField(ref _maxWidth, value)) return;
                Width = Width;
            }
        }

        public double MaxHeight
        {
            get => _maxHeight;
            set
            {
                if (!SetField(ref _maxHeight, value)) return;
                Height = Height;
            }
        }

        public double Width
        {
            get => _width;
            // ClampDimension runs before the equality check, so a value outside the range is
            // stored as the nearest bound and compared in that form.
            set => SetField(ref _width, ClampDimension(value, MinWidth, MaxWidth));
        }

        public double Height
        {
            get => _height;
            set => SetField(ref _height, ClampDimension(value, MinHeight, MaxHeight));
        }

        public int ZIndex
        {
            get => _zIndex;
            set => SetField(ref _zIndex, value);
        }

        public NodeBorderEffect BorderEffect
        {
            get => _borderEffect;
            set => SetField(ref _borderEffect, value);
        }

        public SolidColorBrush Color
        {
            get => _color;
            set => SetField(ref _color, value);
        }
        public int InputPortsCount => Ports.Count(port => port.Type == PortType.Input);
        public int OutputPortsCount => Ports.Count(port => port.Type == PortType.Output);

        protected NodeViewModel(
            Guid id,
            double width,
            double height,
            SolidColorBrush color,
            IEnumerable<PortViewModel> ports,
            bool isHidden = false,
            bool canResize = false,
            double minWidth = 20,
            double minHeight = 20,
            double maxWidth = 600,
            double maxHeight = 600,
            int zIndex = 0,
            NodeBorderEffect borderEffect = NodeBorderEffect.None)
        {
            Id = id;
            // Limits are assigned before Width and Height, so the requested size is clamped
            // against the caller's bounds rather than the field defaults of 80 and 600.
            MinWidth = minWidth;
            MinHeight = minHeight;
            MaxWidth = maxWidth;
            MaxHeight = maxHeight;
            Width = width;
            Height = height;
            Color = color;
            BorderEffect = borderEffect;
            IsHidden = isHidden;
            CanResize = canResize;
            ZIndex = zIndex;

            // Both views wrap the same Ports collection. Their filters are not re-run when a
            // port's Type changes, which is why RefreshPortViews exists.
            var inputView = new ListCollectionView(Ports)
            {
                Filter = o => (o as PortViewModel)?.Type == PortType.Input
            };
            InputPorts = inputView;

            var outputView = new ListCollectionView(Ports)
            {
                Filter = o => (o as PortViewModel)?.Type == PortType.Output
            };
            OutputPorts = outputView;

            // Ports are sorted by the numeric value of PortType; OrderBy keeps the caller's order
            // within each type.
            foreach (var port in ports.OrderBy(port => port.Type))
            {
                AddPortInternal(port);
            }

            // This is subscribed after the initial ports are added, so those ports get handlers
            // through AddPortInternal and are not attached twice. A Reset notification, such as
            // one from Clear, carries neither list, so only the views are refreshed.
            Ports.CollectionChanged += (_, e) =>
            {
                if (e.NewItems is not null)
                {
                    foreach (PortViewModel port in e.NewItems)
                    {
                        AttachPortHandlers(port);
                    }
                }

                if (e.OldItems is not null)
                {
                    foreach (PortViewModel port in e.OldItems)
                    {
                        DetachPortHandlers(port);
                    }
                }

                RefreshPortViews();
            };
        }

        private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// Math.Min applies the maximum first and Math.Max applies the minimum last, so when min
        /// exceeds max the minimum wins. Example: min 200, max 100 and value 150 give 200.
        /// </summary>
        private static double ClampDimension(double value, double min, double max) =>
            Math.Max(min, Math.Min(max, value));

        /// <summary>
        /// Ports.Add raises CollectionChanged, which attaches the Type handler and refreshes the
        /// views. The connection refresh gets the editor singleton, this node's Id and the
        /// application dispatcher. Its task is discarded and not awaited.
        /// </summary>
        public PortViewModel AddPortAndRefresh(PortViewModel port)
        {
            Ports.Add(port);
            _ = ConnectionsRefreshScheduler.RequestNodeConnectionsRefreshAsync(
                EditorViewModel.Instance,
                Id,
                Application.Current.Dispatcher);

            return port;
        }

        private void AddPortInternal(PortViewModel port)
        {
            Ports.Add(port);
            AttachPortHandlers(port);
        }

        private void AttachPortHandlers(PortViewModel port)
        {
            port.PropertyChanged += PortOnPropertyChanged;
        }

        private void DetachPortHandlers(PortViewModel port)
        {
            port.PropertyChanged -= PortOnPropertyChanged;
        }

        /// <summary>
        /// Only a Type change matters, because Type is what the input and output filters test.
        /// </summary>
        private void PortOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PortViewModel.Type))
            {
                RefreshPortViews();
            }
        }

        /// <summary>
        /// Refresh re-applies each filter. The count properties are announced because they are
        /// computed from Ports on every read.
        /// </summary>
        private void RefreshPortViews()
        {
            (InputPorts as ListCollectionView)?.Refresh();
            (OutputPorts as ListCollectionView)?.Refresh();
            OnPropertyChanged(nameof(InputPortsCount));
            OnPropertyChanged(nameof(OutputPortsCount));
        }
    }
}
