/*
 * Describes one port on a node: its direction, category, value, icon, optional custom id and
 * description, plus visibility, connection and permission flags. Every setter returns early on an
 * equal value and otherwise raises PropertyChanged. Value and Icon also raise ValueChanged
 * afterwards. The owning NodeViewModel listens for Type changes to re-filter its input and output
 * views.
 */
using System;
using NodeEditor.Wpf.Enums;
using System.Runtime.CompilerServices;
using NodeEditor.ViewModels.Common;


namespace NodeEditor.ViewModels
{
    public class PortViewModel : BaseViewModel
    {
        /// <summary>
        /// Raised after PropertyChanged whenever Value or Icon changes, with empty event arguments.
        /// </summary>
        public event EventHandler? ValueChanged;
        /// <summary>
        /// Fixed at construction: the setter is private and no code here assigns it afterwards.
        /// </summary>
        public Guid Id { get; private set; }
        private PortType _type;
        private string? _category;
        private object? _value;
        /// <summary>
        /// A new port shows the Image icon, and both AllowConnection and AllowDisconnection start
        /// true.
        /// </summary>
        private NodeIcon _icon = NodeIcon.Image;
        private string? _customId;
        private bool _isHidden;
        private PortDescription _description;
        private bool _isConnected;
        private bool _allowConnection = true;
        private bool _allowDisconnection = true;

        public PortType Type
        {
            get => _type;
            set
            {
                if (_type == value) return;
                _type = value;
                OnPropertyChanged();
            }
        }

        public string? Category
        {
            get => _category;
            set
            {
                // String == compares content, so assigning an equal string from another instance
                // does nothing.
                if (_category == value) return;
                _category = value;
                OnPropertyChanged();
            }
        }

        public object? Value
        {
            get => _value;
            set
            {
                // object.Equals compares by value when both sides are non-null, so two boxed 5s
                // count as equal and raise nothing; null equals only null.
                if (Equals(_value, value)) return;
                _value = value;
                OnPropertyChanged();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public NodeIcon Icon
        {
            get => _icon;
            set
            {
                if (_icon == value) return;
                _icon = value;
                OnPropertyChanged();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string? CustomId
        {
            get => _customId;
            set
            {
                if (_customId == value) return;
                _customId = value;
                OnPropertyChanged();
            }
        }

        public bool IsHidden
        {
            get => _isHidden;
            set
            {
                if (_isHidden == value) return;
                _isHidden = value;
                OnPropertyChanged();
            }
        }

        public PortDescription Description
        {
            get => _description;
            set
            {
                if (_description == value) return;
                _description = value;
                OnPropertyChanged();
            }
        }

        public bool IsConnected
        {
            get => _isConnected;
            set
            {
                if (_isConnected == value) return;
                _isConnected = value;
                OnPropertyChanged();
            }
        }

        public bool AllowConnection
        {
            get => _allowConnection;
            set
            {
                if (_allowConnection == value) return;
                _allowConnection = value;
                OnPropertyChanged();
            }
        }

        public bool AllowDisconnection
        {
            get => _allowDisconnection;
            set
            {
                if (_allowDisconnection == value) return;
                _allowDisconnection = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The parameterless constructor generates a new Id, and the other constructor takes the Id
        /// from the caller.
        /// </summary>
        public PortViewModel()
        {
            Id = Guid.NewGuid();
        }
        public PortViewModel(Guid id)
        {
            Id = id;
        }
    }

}
