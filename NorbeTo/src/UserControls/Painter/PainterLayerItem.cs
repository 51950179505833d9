/*
 * A bindable entry for one layer in a layer list. It raises PropertyChanged for each changed
 * setter and also for the computed properties that depend on it. Every setter returns early when
 * the value is unchanged, so assigning the same value raises nothing. Animation and
 * GenerationError both drive Status, and the spin, pulse and error flags are read from Status. The
 * mask and shape-mask selection flags combine with IsActive into IsMainSelected and DisplayName.
 */
using System.ComponentModel;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Painter;

public sealed class PainterLayerItem : INotifyPropertyChanged
{
    private bool _isMaskSelected;
    private bool _isShapeMaskSelected;
    private bool _isActive;
    private bool _hasMask;
    private bool _hasShapeMask;
    /// <summary>
    /// Entries start visible with the main thumbnail shown; the other flags start false.
    /// </summary>
    private bool _isVisible = true;
    private bool _isLocked;
    private bool _isPinned;
    private bool _isMainThumbnailVisible = true;
    private bool _isClipped;
    private PainterLayerIconKind _iconKind;
    private string? _generationError;
    private PainterLayerAnimation _animation;
    private PainterLayerStatus _status;
    private double _thumbnailWidth = 34;
    private double _thumbnailHeight = 30;
    private BitmapSource? _preview;
    private BitmapSource? _maskPreview;
    private BitmapSource? _shapeMaskPreview;

    /// <summary>
    /// Kind, ContentKind, Target and Name are fixed at construction. Target is untyped and is
    /// stored exactly as passed.
    /// </summary>
    public PainterLayerItem(
        PainterLayerKind kind,
        object target,
        string name,
        PainterLayerContentKind contentKind = PainterLayerContentKind.Default)
    {
        Kind = kind;
        Target = target;
        Name = name;
        ContentKind = contentKind;
    }

    public PainterLayerKind Kind { get; }
    public PainterLayerContentKind ContentKind { get; }
    public object Target { get; }
    public string Name { get; }
    public PainterLayerAnimation Animation
    {
        get => _animation;
        set
        {
            if (_animation == value) return;
            _animation = value;
            OnPropertyChanged();
            // These are also raised in the Status setter. Raising them here covers the case where
            // Status already matches and its setter returns early.
            OnPropertyChanged(nameof(IsSpinAnimationActive));
            OnPropertyChanged(nameof(IsPulseAnimationActive));
            // Spin maps to Processing and Pulse to Pending. Any other value resets only those two
            // statuses to Normal, so an Error status survives when the animation is cleared.
            if (value == PainterLayerAnimation.Spin) Status = PainterLayerStatus.Processing;
            else if (value == PainterLayerAnimation.Pulse) Status = PainterLayerStatus.Pending;
            else if (Status is PainterLayerStatus.Processing or PainterLayerStatus.Pending)
            {
                Status = PainterLayerStatus.Normal;
            }
        }
    }
    public bool IsSpinAnimationActive
    {
        get => Status == PainterLayerStatus.Processing;
    }
    public bool IsPulseAnimationActive
    {
        get => Status == PainterLayerStatus.Pending;
    }
    public PainterLayerStatus Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsSpinAnimationActive));
            OnPropertyChanged(nameof(IsPulseAnimationActive));
            // HasGenerationError is read from Status, so it must be notified whenever Status
            // changes, not only when the error text does.
            OnPropertyChanged(nameof(HasGenerationError));
        }
    }
    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value) return;
            _isVisible = value;
            OnPropertyChanged();
        }
    }

    public bool IsMaskSelected
    {
        get => _isMaskSelected;
        set
        {
            if (_isMaskSelected == value) return;
            _isMaskSelected = value;
            OnPropertyChanged();
            // IsMainSelected and DisplayName are computed from this flag, so their bindings are
            // notified as well.
            OnPropertyChanged(nameof(IsMainSelected));
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public bool IsShapeMaskSelected
    {
        get => _isShapeMaskSelected;
        set
        {
            if (_isShapeMaskSelected == value) return;
            _isShapeMaskSelected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsMainSelected));
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsMainSelected));
        }
    }

    /// <summary>
    /// True only when the layer is active and neither mask flag is set.
    /// </summary>
    public bool IsMainSelected => IsActive && !IsMaskSelected && !IsShapeMaskSelected;

    /// <summary>
    /// If both mask flags are set, the shape-mask suffix takes precedence.
    /// </summary>
    public string DisplayName => IsShapeMaskSelected
        ? $"{Name} (Shape Mask)"
        : IsMaskSelected
            ? $"{Name} (Mask)"
            : Name;

    public bool HasMask
    {
        get => _hasMask;
        set
        {
            if (_hasMask == value) return;
            _hasMask = value;
            OnPropertyChanged();
        }
    }

    public bool IsLocked
    {
        get => _isLocked;
        set
        {
            if (_isLocked == value) return;
            _isLocked = value;
            OnPropertyChanged();
        }
    }

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            if (_isPinned == value) return;
            _isPinned = value;
            OnPropertyChanged();
        }
    }

    public bool HasShapeMask
    {
        get => _hasShapeMask;
        set
        {
            if (_hasShapeMask == value) return;
            _hasShapeMask = value;
            OnPropertyChanged();
        }
    }

    public bool IsMainThumbnailVisible
    {
        get => _isMainThumbnailVisible;
        set
        {
            if (_isMainThumbnailVisible == value) return;
            _isMainThumbnailVisible = value;
            OnPropertyChanged();
        }
    }

    public PainterLayerIconKind IconKind
    {
        get => _iconKind;
        set
        {
            if (_iconKind == value) return;
            _iconKind = value;
            OnPropertyChanged();
            // HasLeadingIcon is false only for the None icon kind.
            OnPropertyChanged(nameof(HasLeadingIcon));
        }
    }

    public bool HasLeadingIcon => IconKind != PainterLayerIconKind.None;

    public bool IsClipped
    {
        get => _isClipped;
        set
        {
            if (_isClipped == value) return;
            _isClipped = value;
            OnPropertyChanged();
        }
    }

    public string? GenerationError
    {
        get => _generationError;
        set
        {
            if (_generationError == value) return;
            _generationError = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasGenerationError));
            // A non-blank message forces Error. Clearing it (null, empty or whitespace) turns
            // Error back to Normal but leaves any other status, such as Processing, as it was.
            Status = string.IsNullOrWhiteSpace(value)
                ? Status == PainterLayerStatus.Error ? PainterLayerStatus.Normal : Status
                : PainterLayerStatus.Error;
        }
    }

    public bool HasGenerationError => Status == PainterLayerStatus.Error;

    public double ThumbnailWidth
    {
        get => _thumbnailWidth;
        set
        {
            // Differences under 0.001 count as no change, so going from 34 to 34.0004 raises
            // nothing.
            if (Math.Abs(_thumbnailWidth - value) < 0.001) return;
            _thumbnailWidth = value;
            OnPropertyChanged();
        }
    }

    public double ThumbnailHeight
    {
        get => _thumbnailHeight;
        set
        {
            if (Math.Abs(_thumbnailHeight - value) < 0.001) return;
            _thumbnailHeight = value;
            OnPropertyChanged();
        }
    }

    public BitmapSource? Preview
    {
        get => _preview;
        set
        {
            // Compared by reference. A new bitmap with identical pixels still notifies, while
            // reassigning the same instance does not.
            if (ReferenceEquals(_preview, value)) return;
            _preview = value;
            OnPropertyChanged();
        }
    }

    public BitmapSource? MaskPreview
    {
        get => _maskPreview;
        set
        {
            if (ReferenceEquals(_maskPreview, value)) return;
            _maskPreview = value;
            OnPropertyChanged();
        }
    }

    public BitmapSource? ShapeMaskPreview
    {
        get => _shapeMaskPreview;
        set
        {
            if (ReferenceEquals(_shapeMaskPreview, value)) return;
            _shapeMaskPreview = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName supplies the calling property's name, so setters pass no argument to notify
    /// for themselves.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
