/*
 * Represents a resizable grouping node with a name, subname and info text but no ports. It is
 * placed at z-index -100, below the 0 that other node constructors pass by default. It keeps a
 * NodeCount that only this assembly can set, and derives a display placeholder from that count.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using NodeEditor.Enums;
using NodeEditor.Wpf.Enums;
using NodeEditor.Wpf.Services;


namespace NodeEditor.ViewModels
{
    public class GroupNodeViewModel : NodeViewModel
    {
        /// <summary>
        /// Defaults differ from other nodes: resizing is on and the size range is 200 to 6000 in
        /// each dimension. An empty port array is always passed.
        /// </summary>
        public GroupNodeViewModel(Guid id, 
            string name, 
            string subname, 
            string info, 
            double width, 
            double height, 
            SolidColorBrush color, 
            bool isHidden = false, 
            bool canResize = true, 
            double minWidth = 200, 
            double minHeight = 200, 
            double maxWidth = 6000, 
            double maxHeight = 6000, 
            NodeBorderEffect borderEffect = NodeBorderEffect.None)
            : base(id, width, height, color, Array.Empty<PortViewModel>(), isHidden, canResize, minWidth, minHeight, maxWidth, maxHeight, -100, borderEffect)
        {
            Name = name;
            Subname = subname;
            Info = info;
        }
        
        private string? _name;
        private string? _subname;
        private string? _info;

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

        /// <summary>
        /// Defaults to true for new groups.
        /// </summary>
        private bool _moveChildrenWithGroup = true;

        public bool MoveChildrenWithGroup
        {
            get => _moveChildrenWithGroup;
            set => Set(ref _moveChildrenWithGroup, value);
        }

        private int _nodeCount;

        public int NodeCount
        {
            get => _nodeCount;
            internal set
            {
                // SetProperty's result gates the second notification, so SubnamePlaceholder is
                // announced only when the count really changes.
                if (SetProperty(ref _nodeCount, value))
                {
                    OnPropertyChanged(nameof(SubnamePlaceholder));
                }
            }
        }

        /// <summary>
        /// Example: a count of 1 gives "1 node", 0 gives "0 nodes" and 3 gives "3 nodes".
        /// </summary>
        public string? SubnamePlaceholder => NodeCount == 1 ? "1 node" : $"{NodeCount} nodes";

        private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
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
