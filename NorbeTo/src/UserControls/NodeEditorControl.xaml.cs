/*
 * Bridges a node editor to its host's commands. On load it subscribes to the node click events of
 * the shared EditorApi.Instance, turning left clicks into NodeClickedCommand and right clicks into
 * context menus chosen by node type, and on unload it removes those handlers. A right-click on
 * Root queues a background callback that opens the canvas menu unless a node right-click has set
 * _openByNode first. Four bound commands and the media cache path are handed once to the inner
 * editor when it loads. Every context menu gets this control as Tag and the host DataContext, and
 * the clicked node is left in Root.Tag.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using NodeEditor.Api;
using NodeEditor.ViewModels;
using NorbeTo.Core;
using NorbeTo.Services.Clipboard;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorbeTo.UserControls;

public partial class NodeEditorControl
{
    /// <summary>
    /// Read once when the inner editor first loads and copied onto it, together with the two drop
    /// commands and the node-action command; a later change to any of these four is not passed on.
    /// </summary>
    public static readonly DependencyProperty DeselectCommandProperty =
        DependencyProperty.Register(nameof(DeselectCommand), typeof(ICommand),
            typeof(NodeEditorControl));

    public static readonly DependencyProperty NodeClickedCommandProperty =
        DependencyProperty.Register(nameof(NodeClickedCommand), typeof(ICommand),
            typeof(NodeEditorControl));

    public static readonly DependencyProperty ConnectionDroppedCommandProperty =
        DependencyProperty.Register(nameof(ConnectionDragDroppedCommand), typeof(ICommand),
            typeof(NodeEditorControl));

    public static readonly DependencyProperty ConnectionEllipseDroppedProperty =
        DependencyProperty.Register(nameof(ConnectionEllipseDroppedCommand), typeof(ICommand),
            typeof(NodeEditorControl));

    public static readonly DependencyProperty UnwatchedNodesCountProperty =
        DependencyProperty.Register(
            nameof(UnwatchedNodesCount),
            typeof(int),
            typeof(NodeEditorControl),
            new PropertyMetadata(0));

    public static readonly DependencyProperty EyeButtonCommandProperty =
        DependencyProperty.Register(
            nameof(EyeButtonCommand),
            typeof(ICommand),
            typeof(NodeEditorControl),
            new PropertyMetadata(null));

    public static readonly DependencyProperty AddGroupNodeButtonCommandProperty =
        DependencyProperty.Register(
            nameof(AddGroupNodeButtonCommand),
            typeof(ICommand),
            typeof(NodeEditorControl),
            new PropertyMetadata(null));

    public static readonly DependencyProperty NodeActionCommandProperty =
        DependencyProperty.Register(
            nameof(NodeActionCommand),
            typeof(ICommand),
            typeof(NodeEditorControl),
            new PropertyMetadata(null));

    public static readonly DependencyProperty LoadImageCommandProperty =
        DependencyProperty.Register(nameof(LoadImageCommand), typeof(ICommand),
            typeof(NodeEditorControl));

    public static readonly DependencyProperty PasteImageCommandProperty =
        DependencyProperty.Register(nameof(PasteImageCommand), typeof(ICommand),
            typeof(NodeEditorControl));

    public static readonly DependencyProperty SaveProjectCommandProperty =
        DependencyProperty.Register(nameof(SaveProjectCommand), typeof(ICommand),
            typeof(NodeEditorControl));

    public static readonly DependencyProperty SaveProjectAsCommandProperty =
        DependencyProperty.Register(nameof(SaveProjectAsCommand), typeof(ICommand),
            typeof(NodeEditorControl));

    public static readonly DependencyProperty StopPresentationModeCommandProperty =
        DependencyProperty.Register(nameof(StopPresentationModeCommand), typeof(ICommand),
            typeof(NodeEditorControl));

    /// <summary>
    /// Resolved once in the constructor and used only to decide whether the paste menu item is
    /// enabled when a menu opens.
    /// </summary>
    private readonly IClipboardImagePasteService _clipboardImagePasteService;
    /// <summary>
    /// Kept so Unloaded detaches from the same instance that Loaded attached to; it is null while
    /// no handlers are attached.
    /// </summary>
    private EditorApi? _editorApi;
    /// <summary>
    /// Loaded can be raised again each time the control re-enters the visual tree, so this flag
    /// stops a second subscription that would make every click run twice.
    /// </summary>
    private bool _eventsAttached;
    /// <summary>
    /// Guards the one-time setup of the inner editor, which is never undone on unload.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set by a node right-click and cleared by the deferred canvas callback, so one right-click on
    /// a node opens only that node's menu.
    /// </summary>
    private bool _openByNode;

    public NodeEditorControl()
    {
        InitializeComponent();

        // GetRequiredService throws if the service isn't registered, and the cast throws if
        // Application.Current isn't App, so construction fails instead of leaving the field null.
        _clipboardImagePasteService =
            ((App)Application.Current).Services.GetRequiredService<IClipboardImagePasteService>();

        // Subscribing in Loaded and unsubscribing in Unloaded stops the singleton's events from
        // keeping a control that has left the tree.
        Loaded += NodeView_Loaded;
        Unloaded += NodeView_Unloaded;
    }

    public ICommand NodeActionCommand
    {
        get => (ICommand)GetValue(NodeActionCommandProperty);
        set => SetValue(NodeActionCommandProperty, value);
    }

    public ICommand LoadImageCommand
    {
        get => (ICommand)GetValue(LoadImageCommandProperty);
        set => SetValue(LoadImageCommandProperty, value);
    }

    public ICommand PasteImageCommand
    {
        get => (ICommand)GetValue(PasteImageCommandProperty);
        set => SetValue(PasteImageCommandProperty, value);
    }

    public ICommand SaveProjectCommand
    {
        get => (ICommand)GetValue(SaveProjectCommandProperty);
        set => SetValue(SaveProjectCommandProperty, value);
    }

    public ICommand SaveProjectAsCommand
    {
        get => (ICommand)GetValue(SaveProjectAsCommandProperty);
        set => SetValue(SaveProjectAsCommandProperty, value);
    }

    public ICommand StopPresentationModeCommand
    {
        get => (ICommand)GetValue(StopPresentationModeCommandProperty);
        set => SetValue(StopPresentationModeCommandProperty, value);
    }

    public ICommand EyeButtonCommand
    {
        get => (ICommand)GetValue(EyeButtonCommandProperty);
        set => SetValue(EyeButtonCommandProperty, value);
    }

    public ICommand AddGroupNodeButtonCommand
    {
        get => (ICommand)GetValue(AddGroupNodeButtonCommandProperty);
        set => SetValue(AddGroupNodeButtonCommandProperty, value);
    }

    public int UnwatchedNodesCount
    {
        get => (int)GetValue(UnwatchedNodesCountProperty);
        set => SetValue(UnwatchedNodesCountProperty, value);
    }

    public ICommand ConnectionDragDroppedCommand
    {
        get => (ICommand)GetValue(ConnectionDroppedCommandProperty);
        set => SetValue(ConnectionDroppedCommandProperty, value);
    }

    public ICommand ConnectionEllipseDroppedCommand
    {
        get => (ICommand)GetValue(ConnectionEllipseDroppedProperty);
        set => SetValue(ConnectionEllipseDroppedProperty, value);
    }

    public ICommand NodeClickedCommand
    {
        get => (ICommand)GetValue(NodeClickedCommandProperty);
        set => SetValue(NodeClickedCommandProperty, value);
    }

    public ICommand DeselectCommand
    {
        get => (ICommand)GetValue(DeselectCommandProperty);
        set => SetValue(DeselectCommandProperty, value);
    }

    private void NodeView_Loaded(object sender, RoutedEventArgs e)
    {
        if (_eventsAttached)
        {
            return;
        }

        _editorApi = EditorApi.Instance;
        _editorApi.NodeLeftClicked += OnNodeLeftClicked;
        _editorApi.NodeRightClicked += OnNodeRightClicked;

        _eventsAttached = true;
    }

    private void NodeView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Does nothing when no handlers are attached, so an Unloaded without a matching Loaded has
        // no effect.
        if (!_eventsAttached || _editorApi is null)
        {
            return;
        }

        _editorApi.NodeLeftClicked -= OnNodeLeftClicked;
        _editorApi.NodeRightClicked -= OnNodeRightClicked;
        _eventsAttached = false;
        // Cleared so the next Loaded fetches EditorApi.Instance afresh.
        _editorApi = null;
    }

    private void NodeEditorControlInstance_Loaded(object sender, RoutedEventArgs e)
    {
        // Runs only on the first call; later Loaded events leave the inner editor's settings as
        // they are.
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        NodeEditorControlInstance.ImageCacheDirectory = AppPaths.TempPathMediaCache;
        NodeEditorControlInstance.ConnectionDragDroppedCommand = ConnectionDragDroppedCommand;
        NodeEditorControlInstance.DeselectCommand = DeselectCommand;
        NodeEditorControlInstance.ConnectionEllipseDroppedCommand = ConnectionEllipseDroppedCommand;
        NodeEditorControlInstance.NodeActionCommand = NodeActionCommand;
    }

    private void OnNodeLeftClicked(MediaNodeViewModel node)
    {
        // A null command, or one whose CanExecute is false, leaves the click ignored.
        if (NodeClickedCommand?.CanExecute(node) is true)
        {
            NodeClickedCommand.Execute(node);
        }
    }

    private void OnNodeRightClicked(NodeViewModel node)
    {
        // An unknown view model type throws NotSupportedException instead of opening no menu, so a
        // new node type needs both a case here and a ContextMenu resource under its key.
        var resourceKey = node switch
        {
            GroupNodeViewModel => "GroupNodeContextMenu",
            MediaNodeViewModel => "MediaNodeContextMenu",
            BitmapNodeViewModel => "BitmapNodeContextMenu",
            _ => throw new NotSupportedException(
                $"No context menu is registered for '{node.GetType().Name}'.")
        };

        var contextMenu = GetContextMenuResource(resourceKey);

        contextMenu.PlacementTarget = Root;
        // A ContextMenu opens in its own popup outside the control's visual tree and does not
        // inherit DataContext, so it is copied here for menu item bindings, while Root.Tag carries
        // the clicked node for them.
        contextMenu.DataContext = DataContext;
        Root.Tag = node;
        contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;

        // Set before opening so that the callback queued by the Root preview handler, if it runs
        // after this, skips the canvas menu.
        _openByNode = true;
        contextMenu.IsOpen = true;
    }

    private void Root_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        Root.Focus();

        // Queued at Background priority, below input priority, so handlers raised while the same
        // press is still being processed run first and can set _openByNode before this decides
        // which menu to show.
        Dispatcher.BeginInvoke(() =>
            {
                if (_openByNode)
                {
                    // Reset here so the next right-click on empty canvas opens the canvas menu
                    // again.
                    _openByNode = false;
                    return;
                }

                var contextMenu = GetContextMenuResource("CanvasContextMenu");
                contextMenu.PlacementTarget = Root;
                contextMenu.DataContext = DataContext;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                contextMenu.IsOpen = true;
            },
            System.Windows.Threading.DispatcherPriority.Background);
    }

    private ContextMenu GetContextMenuResource(string resourceKey)
    {
        // FindResource searches up the element tree and then the application resources, and throws
        // if the key is not found.
        var resource = FindResource(resourceKey);

        if (resource is not ContextMenu contextMenu)
        {
            throw new InvalidOperationException(
                $"Resource '{resourceKey}' must be a ContextMenu, but actual type is '{resource.GetType().FullName}'.");
        }

        // Tag gives menu items a path back to this control, since the menu itself sits outside its
        // visual tree.
        contextMenu.Tag = this;
        return contextMenu;
    }

    private void StopPresentationMode()
    {
        // Runs with a null parameter; nothing happens when the command is null or cannot execute.
        if (StopPresentationModeCommand?.CanExecute(null) is true)
        {
            StopPresentationModeCommand.Execute(null);
        }
    }

    /// <summary>
    /// Routed-event handler, so any input event wired to it ends presentation mode the same way.
    /// </summary>
    private void StopPresentationModeForInput(object sender, RoutedEventArgs e)
    {
        StopPresentationMode();
    }

    private void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu contextMenu)
        {
            return;
        }

        // Only top-level MenuItems are searched, matched by Tag; a menu without the item, or with
        // it nested in a submenu, is left unchanged.
        var pasteImageMenuItem = contextMenu.Items
            .OfType<MenuItem>()
            .FirstOrDefault(x => Equals(x.Tag, "PasteImageMenuItem"));

        if (pasteImageMenuItem is null)
        {
            return;
        }

        (pasteImageMenuItem.Command as CommunityToolkit.Mvvm.Input.IRelayCommand)?.NotifyCanExecuteChanged();
        // The command is first asked to re-query CanExecute, then IsEnabled follows the clipboard,
        // which is checked on every opening because its content can change between openings.
        pasteImageMenuItem.IsEnabled = _clipboardImagePasteService.HasImageInClipboard();
    }
}
