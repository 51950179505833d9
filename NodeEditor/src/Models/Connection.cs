/*
 * Holds one link between two node ports: the node and port ids at each end, the four endpoint
 * coordinates, and selection, visibility and visual-style flags. Each setter raises
 * PropertyChanged only when the value actually changes, so bound views get no redundant
 * notifications. Coordinates start as NaN until something assigns them.
 * InvalidateConnectionPositions lets callers make views re-read the endpoints without changing
 * them.
 */
using NodeEditor.ViewModels.Common;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace NodeEditor.Models
{
    public class Connection : BaseViewModel
    {
        private Guid _startNodeId;
        private Guid _startPortId;
        private Guid _endNodeId;
        private Guid _endPortId;
        /// <summary>
        /// NaN marks an endpoint that has not been positioned yet.
        /// EqualityComparer&lt;double&gt;.Default treats NaN as equal to NaN, so assigning NaN
        /// again to an unset coordinate raises no notification.
        /// </summary>
        private double _startX = double.NaN;
        private double _startY = double.NaN;
        private double _endX   = double.NaN;
        private double _endY   = double.NaN;

        /// <summary>
        /// A new connection gets a fresh Guid, but init lets an object initializer supply another
        /// one; after construction it cannot change.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();

        public Guid StartNodeId
        {
            get => _startNodeId;
            set
            {
                if (_startNodeId != value)
                {
                    _startNodeId = value;
                    OnPropertyChanged();
                }
            }
        }
        public Guid StartPortId
        {
            get => _startPortId;
            set
            {
                if (_startPortId != value)
                {
                    _startPortId = value;
                    OnPropertyChanged();
                }
            }
        }
        public Guid EndNodeId
        {
            get => _endNodeId;
            set
            {
                if (_endNodeId != value)
                {
                    _endNodeId = value;
                    OnPropertyChanged();
                }
            }
        }
        public Guid EndPortId
        {
            get => _endPortId;
            set
            {
                if (_endPortId != value)
                {
                    _endPortId = value;
                    OnPropertyChanged();
                }
            }
        }
        public double StartX
        {
            get => _startX;
            set => SetField(ref _startX, value);
        }

        public double StartY
        {
            get => _startY;
            set => SetField(ref _startY, value);
        }

        public double EndX
        {
            get => _endX;
            set => SetField(ref _endX, value);
        }

        public double EndY
        {
            get => _endY;
            set => SetField(ref _endY, value);
        }
        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged();
                }
            }
        }
        private bool _isHidden;
        public bool IsHidden
        {
            get => _isHidden;
            set
            {
                if (_isHidden != value)
                {
                    _isHidden = value;
                    OnPropertyChanged();
                }
            }
        }
        /// <summary>
        /// New connections start in the Alert style until a caller assigns another one.
        /// </summary>
        private NodeEditor.Wpf.Enums.ConnectionVisualStyle _visualStyle = NodeEditor.Wpf.Enums.ConnectionVisualStyle.Alert;
        public NodeEditor.Wpf.Enums.ConnectionVisualStyle VisualStyle
        {
            get => _visualStyle;
            set
            {
                if (_visualStyle != value)
                {
                    _visualStyle = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// Raises change notifications for all four coordinates without touching their values.
        /// Bindings then re-evaluate even when the stored numbers are unchanged, which the setters
        /// alone never do because they skip equal values.
        /// </summary>
        public void InvalidateConnectionPositions()
        {
            OnPropertyChanged(nameof(StartX));
            OnPropertyChanged(nameof(StartY));
            OnPropertyChanged(nameof(EndX));
            OnPropertyChanged(nameof(EndY));
        }

        /// <summary>
        /// Shared setter for the coordinates. It compares with the type's default equality and
        /// returns early on equal values. Otherwise it stores the value and notifies under the
        /// caller's property name, which CallerMemberName supplies.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(propertyName);
        }
    }
}
