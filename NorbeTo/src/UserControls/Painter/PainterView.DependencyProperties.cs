/*
 * Declares the painter control's public bindable surface: two routed commands and dependency
 * properties that a host uses for configuration, status text, layer and toolbar visibility, brush
 * and mask settings, bitmaps and async callbacks. Values arrive through the WPF property system.
 * Properties registered with a change callback pass each new value to a static handler in another
 * part of this partial class. Properties without one only feed bindings or are read when needed.
 * Several properties share one handler, so changing any member of such a group runs the same
 * refresh. Every default carries an explicit literal type (1d, 0d, 800) because WPF rejects a
 * default whose type differs from the registered property type.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NorbeTo.Domain.Generation.Enums;
using NorbeTo.UserControls.Painter.History.Commands;
using Point = System.Windows.Point;

namespace NorbeTo.UserControls.Painter;

public partial class PainterView : UserControl, IPainterHistoryTarget
{
    /// <summary>
    /// Routed command carrying display text, a name and this owner type; it does nothing unless a
    /// CommandBinding on the element it is invoked from, or on an ancestor, handles it.
    /// </summary>
    public static readonly RoutedUICommand SaveDrawingCommand = new(
        "Save drawing",
        "SaveDrawingCommand",
        typeof(PainterView)
    );

    /// <summary>
    /// Second routed command, same pattern: the text and name only label it, and any behaviour
    /// comes from whichever CommandBinding catches it while it routes up the tree.
    /// </summary>
    public static readonly RoutedUICommand AddRenderedImageAsNodeCommand = new(
        "Add rendered image as node",
        "AddRenderedImageAsNodeCommand",
        typeof(PainterView)
    );

    /// <summary>
    /// Registered as attached and inheritable, so a value set on the view or an ancestor reaches
    /// every descendant that reads it without a separate binding per child; the default is 1d.
    /// </summary>
    public static readonly DependencyProperty ViewScaleProperty = DependencyProperty.RegisterAttached(
        "ViewScale",
        typeof(double),
        typeof(PainterView),
        new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.Inherits)
    );

    /// <summary>
    /// Plain counterpart of ViewScale, held on the view alone and not inherited; it has no change
    /// callback, so setting it only updates bindings.
    /// </summary>
    public static readonly DependencyProperty CurrentViewScaleProperty = DependencyProperty.Register(
        "CurrentViewScale",
        typeof(double),
        typeof(PainterView),
        new PropertyMetadata(1d)
    );

    /// <summary>
    /// Display string with no callback; it starts as "100%" and changes only when code or a binding
    /// assigns it.
    /// </summary>
    public static readonly DependencyProperty ZoomPercentTextProperty = DependencyProperty.Register(
        "ZoomPercentText",
        typeof(string),
        typeof(PainterView),
        new PropertyMetadata("100%")
    );

    /// <summary>
    /// Display string starting as "- x -" until assigned; no callback, so assigning it triggers no
    /// other work.
    /// </summary>
    public static readonly DependencyProperty ImageResolutionTextProperty = DependencyProperty.Register(
        "ImageResolutionText",
        typeof(string),
        typeof(PainterView),
        new PropertyMetadata("- x -")
    );

    /// <summary>
    /// Shares OnLayerVisibilityChanged with IsAnnotationLayerVisible. WPF calls a change callback
    /// only when the effective value differs, so setting true again while it is true runs nothing.
    /// </summary>
    public static readonly DependencyProperty IsImageLayerVisibleProperty = DependencyProperty.Register(
        "IsImageLayerVisible",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnLayerVisibilityChanged)
    );

    /// <summary>
    /// Shares OnEditingSurfaceVisibilityChanged with IsDrawingInputSurfaceVisible, so toggling
    /// either runs the same handler.
    /// </summary>
    public static readonly DependencyProperty IsSoftBrushLayerVisibleProperty = DependencyProperty.Register(
        "IsSoftBrushLayerVisible",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnEditingSurfaceVisibilityChanged)
    );

    /// <summary>
    /// Second member of the editing-surface visibility group; defaults to true like
    /// IsSoftBrushLayerVisible.
    /// </summary>
    public static readonly DependencyProperty IsDrawingInputSurfaceVisibleProperty = DependencyProperty.Register(
        "IsDrawingInputSurfaceVisible",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnEditingSurfaceVisibilityChanged)
    );

    /// <summary>
    /// Second member of the layer visibility group with IsImageLayerVisible.
    /// </summary>
    public static readonly DependencyProperty IsAnnotationLayerVisibleProperty = DependencyProperty.Register(
        "IsAnnotationLayerVisible",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnLayerVisibilityChanged)
    );

    /// <summary>
    /// Defaults to false, so OnIsActivePropertyChanged first runs when something sets it true.
    /// </summary>
    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        "IsActive",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(false, OnIsActivePropertyChanged)
    );

    /// <summary>
    /// Plain flag with no callback; bindings observe it, and changing it runs no code here.
    /// </summary>
    public static readonly DependencyProperty IsRenderingProperty = DependencyProperty.Register(
        "IsRendering",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(false)
    );

    /// <summary>
    /// Holds an async delegate returning a BitmapSource. Because it binds two-way by default, a
    /// delegate assigned on the view side is pushed into the bound source, which can then await it.
    /// </summary>
    public static readonly DependencyProperty RenderDrawingAsyncProperty = DependencyProperty.Register(
        "RenderDrawingAsync",
        typeof(Func<Task<BitmapSource>>),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// Same two-way delegate pattern as RenderDrawingAsync, kept as a separate slot so the two
    /// delegates can be set independently.
    /// </summary>
    public static readonly DependencyProperty RenderSelectedBitmapAsyncProperty = DependencyProperty.Register(
        "RenderSelectedBitmapAsync",
        typeof(Func<Task<BitmapSource>>),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// The callback runs whenever a different delegate is assigned, null included; assigning the
    /// same instance again does not run it.
    /// </summary>
    public static readonly DependencyProperty PainterOpenedProperty = DependencyProperty.Register(
        "PainterOpened",
        typeof(Action<Guid?>),
        typeof(PainterView),
        new PropertyMetadata(null, OnPainterOpenedPropertyChanged)
    );

    /// <summary>
    /// No change callback, so this delegate is only read at the point it is invoked.
    /// </summary>
    public static readonly DependencyProperty PainterClosedProperty = DependencyProperty.Register(
        "PainterClosed",
        typeof(Action<Guid?>),
        typeof(PainterView),
        new PropertyMetadata(null)
    );

    /// <summary>
    /// Nullable enum defaulting to null, so "no instruction" is distinct from every enum member;
    /// binds two-way by default.
    /// </summary>
    public static readonly DependencyProperty InstructionProperty = DependencyProperty.Register(
        "Instruction",
        typeof(GenerationInstruction?),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// Plain string with no callback; null by default.
    /// </summary>
    public static readonly DependencyProperty PromptProperty = DependencyProperty.Register(
        "Prompt",
        typeof(string),
        typeof(PainterView),
        new PropertyMetadata(null)
    );

    /// <summary>
    /// A callback runs on each change to a different Uri; Uri compares by value, so an equal Uri
    /// assigned again raises nothing.
    /// </summary>
    public static readonly DependencyProperty SourceUriProperty = DependencyProperty.Register(
        "SourceUri",
        typeof(Uri),
        typeof(PainterView),
        new PropertyMetadata(null, OnSourceUriPropertyChanged)
    );

    /// <summary>
    /// Typed as object and compared with Equals; a new key that equals the old one runs no
    /// callback.
    /// </summary>
    public static readonly DependencyProperty DrawingKeyProperty = DependencyProperty.Register(
        "DrawingKey",
        typeof(object),
        typeof(PainterView),
        new PropertyMetadata(null, OnDrawingKeyPropertyChanged)
    );

    /// <summary>
    /// AffectsMeasure schedules a new layout measure pass on change, in addition to
    /// OnPainterSurfaceSizeChanged, which it shares with PainterPixelHeight.
    /// </summary>
    public static readonly DependencyProperty PainterPixelWidthProperty = DependencyProperty.Register(
        "PainterPixelWidth",
        typeof(double),
        typeof(PainterView),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure, OnPainterSurfaceSizeChanged)
    );

    /// <summary>
    /// Because width and height each raise the shared handler, setting both runs it twice, and the
    /// first run sees the other dimension still at its old value.
    /// </summary>
    public static readonly DependencyProperty PainterPixelHeightProperty = DependencyProperty.Register(
        "PainterPixelHeight",
        typeof(double),
        typeof(PainterView),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure, OnPainterSurfaceSizeChanged)
    );

    /// <summary>
    /// Defaults to false; its callback runs only when the value flips.
    /// </summary>
    public static readonly DependencyProperty CanDeleteSourceImageProperty = DependencyProperty.Register(
        "CanDeleteSourceImage",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(false, OnCanDeleteSourceImageChanged)
    );

    /// <summary>
    /// Defaults to true with no callback, so its current value is read where it is used.
    /// </summary>
    public static readonly DependencyProperty SnapProperty = DependencyProperty.Register(
        "Snap",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true)
    );

    /// <summary>
    /// Debug switch defaulting to false; its callback runs on each flip.
    /// </summary>
    public static readonly DependencyProperty PainterDebugEnabledProperty = DependencyProperty.Register(
        "PainterDebugEnabled",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(false, OnPainterDebugEnabledChanged)
    );

    /// <summary>
    /// AffectsRender invalidates the view's rendering on change, and OnBaseImageChanged also runs
    /// for each new bitmap reference, null included.
    /// </summary>
    public static readonly DependencyProperty BaseImageProperty = DependencyProperty.Register(
        "BaseImage",
        typeof(BitmapSource),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnBaseImageChanged)
    );

    /// <summary>
    /// Bitmap slot with no callback and no two-way default; a binding that should carry it back to
    /// a host must state its mode.
    /// </summary>
    public static readonly DependencyProperty CompositedBitmapProperty = DependencyProperty.Register(
        "CompositedBitmap",
        typeof(BitmapSource),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null)
    );

    /// <summary>
    /// Same plain bitmap slot pattern as CompositedBitmap.
    /// </summary>
    public static readonly DependencyProperty OriginalBitmapProperty = DependencyProperty.Register(
        "OriginalBitmap",
        typeof(BitmapSource),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null)
    );

    /// <summary>
    /// Same plain bitmap slot pattern, held separately from the composited and original bitmaps.
    /// </summary>
    public static readonly DependencyProperty InkOnlyBitmapProperty = DependencyProperty.Register(
        "InkOnlyBitmap",
        typeof(BitmapSource),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null)
    );

    /// <summary>
    /// Shares OnPreviewGenerationSettingsChanged with PreviewMaxPixelSize, so turning preview on or
    /// off and resizing run the same handler.
    /// </summary>
    public static readonly DependencyProperty IsPreviewGenerationEnabledProperty = DependencyProperty.Register(
        "IsPreviewGenerationEnabled",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(false, OnPreviewGenerationSettingsChanged)
    );

    /// <summary>
    /// Registered as int with an int default of 800; a double literal here would be rejected at
    /// registration.
    /// </summary>
    public static readonly DependencyProperty PreviewMaxPixelSizeProperty = DependencyProperty.Register(
        "PreviewMaxPixelSize",
        typeof(int),
        typeof(PainterView),
        new PropertyMetadata(800, OnPreviewGenerationSettingsChanged)
    );

    /// <summary>
    /// Binds two-way by default, so a bitmap set on the view side flows to the bound source.
    /// </summary>
    public static readonly DependencyProperty PreviewBitmapProperty = DependencyProperty.Register(
        "PreviewBitmap",
        typeof(BitmapSource),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// Two-way by default and also raises OnSelectedBitmapChanged, so an assignment from either
    /// side of the binding runs the handler.
    /// </summary>
    public static readonly DependencyProperty SelectedBitmapProperty = DependencyProperty.Register(
        "SelectedBitmap",
        typeof(BitmapSource),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedBitmapChanged)
    );

    /// <summary>
    /// Nullable int defaulting to null, so an absent size stays distinct from 0; binds two-way by
    /// default.
    /// </summary>
    public static readonly DependencyProperty SelectedAreaPixelWidthProperty = DependencyProperty.Register(
        "SelectedAreaPixelWidth",
        typeof(int?),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// Height partner of SelectedAreaPixelWidth with the same nullable, two-way registration.
    /// </summary>
    public static readonly DependencyProperty SelectedAreaPixelHeightProperty = DependencyProperty.Register(
        "SelectedAreaPixelHeight",
        typeof(int?),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// Async delegate producing a PainterAiGenerationSelection; two-way by default, like the render
    /// delegates.
    /// </summary>
    public static readonly DependencyProperty AiGenerateSelectionAsyncProperty = DependencyProperty.Register(
        "AiGenerateSelectionAsync",
        typeof(Func<Task<PainterAiGenerationSelection>>),
        typeof(PainterView),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// Two-way by default with a callback, so a change made either by the host or on the view side
    /// runs OnIsSelectedAreaActiveChanged.
    /// </summary>
    public static readonly DependencyProperty IsSelectedAreaActiveProperty = DependencyProperty.Register(
        "IsSelectedAreaActive",
        typeof(bool),
        typeof(PainterView),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsSelectedAreaActiveChanged)
    );

    /// <summary>
    /// Two-way flag with no callback; changes only travel through bindings.
    /// </summary>
    public static readonly DependencyProperty IsMarqueToolActiveProperty = DependencyProperty.Register(
        "IsMarqueToolActive",
        typeof(bool),
        typeof(PainterView),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// Not two-way by default; a binding that carries this flag to a host must declare its mode.
    /// </summary>
    public static readonly DependencyProperty HasUnsavedDrawingProperty = DependencyProperty.Register(
        "HasUnsavedDrawing",
        typeof(bool),
        typeof(PainterView),
        new FrameworkPropertyMetadata(false)
    );

    /// <summary>
    /// Two-way flag without a callback, defaulting to false.
    /// </summary>
    public static readonly DependencyProperty HasVisibleInkLayerContentProperty = DependencyProperty.Register(
        "HasVisibleInkLayerContent",
        typeof(bool),
        typeof(PainterView),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// Two-way flag without a callback, defaulting to false.
    /// </summary>
    public static readonly DependencyProperty HasVisibleAddedImageLayerProperty = DependencyProperty.Register(
        "HasVisibleAddedImageLayer",
        typeof(bool),
        typeof(PainterView),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// Two-way flag without a callback, defaulting to false.
    /// </summary>
    public static readonly DependencyProperty HasVisibleArrowTextContentProperty = DependencyProperty.Register(
        "HasVisibleArrowTextContent",
        typeof(bool),
        typeof(PainterView),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
    );

    /// <summary>
    /// First of the group sharing OnToolAvailabilityChanged: the show flags for toolbar, drawing,
    /// soft brush, image, marque and move, plus the two mask-editing flags.
    /// </summary>
    public static readonly DependencyProperty ShowToolbarProperty = DependencyProperty.Register(
        "ShowToolbar",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnToolAvailabilityChanged)
    );

    /// <summary>
    /// Member of the OnToolAvailabilityChanged group.
    /// </summary>
    public static readonly DependencyProperty ShowDrawingToolbarProperty = DependencyProperty.Register(
        "ShowDrawingToolbar",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnToolAvailabilityChanged)
    );

    /// <summary>
    /// Member of the OnToolAvailabilityChanged group.
    /// </summary>
    public static readonly DependencyProperty ShowSoftBrushToolbarProperty = DependencyProperty.Register(
        "ShowSoftBrushToolbar",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnToolAvailabilityChanged)
    );

    /// <summary>
    /// Member of the OnToolAvailabilityChanged group.
    /// </summary>
    public static readonly DependencyProperty ShowImageToolbarProperty = DependencyProperty.Register(
        "ShowImageToolbar",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnToolAvailabilityChanged)
    );

    /// <summary>
    /// Unlike the other toolbar flags it has no callback, so toggling it only affects bindings.
    /// </summary>
    public static readonly DependencyProperty ShowSaveToolbarProperty = DependencyProperty.Register(
        "ShowSaveToolbar",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true)
    );

    /// <summary>
    /// Member of the OnToolAvailabilityChanged group.
    /// </summary>
    public static readonly DependencyProperty ShowMarqueToolbarProperty = DependencyProperty.Register(
        "ShowMarqueToolbar",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnToolAvailabilityChanged)
    );

    /// <summary>
    /// Member of the OnToolAvailabilityChanged group.
    /// </summary>
    public static readonly DependencyProperty ShowMoveToolbarProperty = DependencyProperty.Register(
        "ShowMoveToolbar",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true, OnToolAvailabilityChanged)
    );

    /// <summary>
    /// Editing-mode flag that also raises OnToolAvailabilityChanged, so entering or leaving layer
    /// mask editing runs the same handler as the toolbar flags.
    /// </summary>
    public static readonly DependencyProperty IsLayerMaskEditingProperty = DependencyProperty.Register(
        "IsLayerMaskEditing",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(false, OnToolAvailabilityChanged)
    );

    /// <summary>
    /// Shape mask counterpart of IsLayerMaskEditing, sharing the same handler.
    /// </summary>
    public static readonly DependencyProperty IsShapeMaskEditingProperty = DependencyProperty.Register(
        "IsShapeMaskEditing",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(false, OnToolAvailabilityChanged)
    );

    /// <summary>
    /// No callback, so it only drives bindings.
    /// </summary>
    public static readonly DependencyProperty ShowLayersPanelProperty = DependencyProperty.Register(
        "ShowLayersPanel",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(true)
    );

    /// <summary>
    /// The default is ArrowText, and callbacks fire only on change, so assigning ArrowText while it
    /// is still the default runs no OnToolPropertyChanged.
    /// </summary>
    public static readonly DependencyProperty ToolProperty = DependencyProperty.Register(
        "Tool",
        typeof(DrawingTool),
        typeof(PainterView),
        new PropertyMetadata(DrawingTool.ArrowText, OnToolPropertyChanged)
    );

    /// <summary>
    /// Plain flag defaulting to false with no callback.
    /// </summary>
    public static readonly DependencyProperty IsMoveModeProperty = DependencyProperty.Register(
        "IsMoveMode",
        typeof(bool),
        typeof(PainterView),
        new PropertyMetadata(false)
    );

    /// <summary>
    /// Shares OnBrushChanged with BrushSize, so a change to either runs one handler; the default is
    /// red.
    /// </summary>
    public static readonly DependencyProperty BrushColorProperty = DependencyProperty.Register(
        "BrushColor",
        typeof(Color),
        typeof(PainterView),
        new PropertyMetadata(Colors.Red, OnBrushChanged)
    );

    /// <summary>
    /// No callback, unlike BrushColor, so a new soft brush color is picked up only where it is
    /// read.
    /// </summary>
    public static readonly DependencyProperty SoftBrushColorProperty = DependencyProperty.Register(
        "SoftBrushColor",
        typeof(Color),
        typeof(PainterView),
        new PropertyMetadata(Colors.Black)
    );

    /// <summary>
    /// Second member of the OnBrushChanged pair, defaulting to 40d.
    /// </summary>
    public static readonly DependencyProperty BrushSizeProperty = DependencyProperty.Register(
        "BrushSize",
        typeof(double),
        typeof(PainterView),
        new PropertyMetadata(40d, OnBrushChanged)
    );

    /// <summary>
    /// Has its own handler, OnSoftBrushSizeChanged, and defaults to 250d.
    /// </summary>
    public static readonly DependencyProperty SoftBrushSizeProperty = DependencyProperty.Register(
        "SoftBrushSize",
        typeof(double),
        typeof(PainterView),
        new PropertyMetadata(250d, OnSoftBrushSizeChanged)
    );

    /// <summary>
    /// No callback; defaults to 0d and is read where it is used.
    /// </summary>
    public static readonly DependencyProperty SoftBrushHardnessProperty = DependencyProperty.Register(
        "SoftBrushHardness",
        typeof(double),
        typeof(PainterView),
        new PropertyMetadata(0d)
    );

    /// <summary>
    /// No callback; defaults to 25d.
    /// </summary>
    public static readonly DependencyProperty SoftBrushSpacingProperty = DependencyProperty.Register(
        "SoftBrushSpacing",
        typeof(double),
        typeof(PainterView),
        new PropertyMetadata(25d)
    );

    /// <summary>
    /// Shares OnShapeMaskSettingsChanged with ShapeMaskMargin and defaults to 10d.
    /// </summary>
    public static readonly DependencyProperty ShapeMaskFeatherProperty = DependencyProperty.Register(
        "ShapeMaskFeather",
        typeof(double),
        typeof(PainterView),
        new PropertyMetadata(10d, OnShapeMaskSettingsChanged)
    );

    /// <summary>
    /// Margin half of the shape mask pair, defaulting to 0d; changing either runs the same handler.
    /// </summary>
    public static readonly DependencyProperty ShapeMaskMarginProperty = DependencyProperty.Register(
        "ShapeMaskMargin",
        typeof(double),
        typeof(PainterView),
        new PropertyMetadata(0d, OnShapeMaskSettingsChanged)
    );

    private readonly partial record struct CubicSplit(
        Point LeftControl1,
        Point LeftControl2,
        Point Point,
        Point RightControl1,
        Point RightControl2
    );
}
