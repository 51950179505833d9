// Stand-in for LibVLCSharp.WPF (not served here): VideoView, the control the player's XAML hosts.
// It gives libvlc a native child window to draw into (MediaPlayer.Hwnd) and shows its Content in a
// borderless transparent window kept over it, since WPF cannot draw over a native window. Written
// from VlcPlayerControl's use of it.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Brushes = System.Windows.Media.Brushes;
using Visual = System.Windows.Media.Visual;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public static readonly DependencyProperty MediaPlayerProperty =
        DependencyProperty.Register(nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView),
            new PropertyMetadata(null, (d, e) => ((VideoView)d).OnMediaPlayerChanged((MediaPlayer?)e.OldValue, (MediaPlayer?)e.NewValue)));

    private readonly VideoSurface _surface = new();
    private readonly ContentPresenter _overlay = new();
    private Window? _owner;
    private Window? _foreground;

    public VideoView()
    {
        _surface.HandleCreated += (_, _) => AttachPlayer(MediaPlayer);

        // The view draws its own tree (the video surface) instead of a template; the Content goes
        // to the foreground window.
        Template = new ControlTemplate(typeof(VideoView));
        AddVisualChild(_surface);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += (_, _) => UpdateForeground();
        LayoutUpdated += (_, _) => UpdateForeground();
    }

    /// <summary>The player that draws into this view; null detaches it.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => (MediaPlayer?)GetValue(MediaPlayerProperty);
        set => SetValue(MediaPlayerProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index)
        => index == 0 ? _surface : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        _surface.Measure(constraint);
        return _surface.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _surface.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    protected override void OnContentChanged(object oldContent, object newContent)
    {
        base.OnContentChanged(oldContent, newContent);
        _overlay.Content = newContent;
    }

    private void OnMediaPlayerChanged(MediaPlayer? oldPlayer, MediaPlayer? newPlayer)
    {
        if (oldPlayer is not null)
        {
            oldPlayer.Hwnd = IntPtr.Zero;
        }
        AttachPlayer(newPlayer);
    }

    private void AttachPlayer(MediaPlayer? player)
    {
        if (player is not null && _surface.Handle != IntPtr.Zero)
        {
            player.Hwnd = _surface.Handle;
        }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _owner = Window.GetWindow(this);
        if (_owner is null || _foreground is not null)
            return;

        _foreground = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            ResizeMode = ResizeMode.NoResize,
            Owner = _owner,
            Content = _overlay
        };
        _owner.LocationChanged += OnOwnerMoved;
        UpdateForeground();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_owner is not null)
        {
            _owner.LocationChanged -= OnOwnerMoved;
        }
        if (_foreground is not null)
        {
            _foreground.Content = null;
            _foreground.Close();
            _foreground = null;
        }
        _owner = null;
    }

    private void OnOwnerMoved(object? sender, EventArgs e) => UpdateForeground();

    /// <summary>Keeps the foreground window over the view while the view is shown, and hides it otherwise.</summary>
    private void UpdateForeground()
    {
        if (_foreground is null)
            return;

        if (!IsVisible || ActualWidth <= 0 || ActualHeight <= 0 || PresentationSource.FromVisual(this) is not { CompositionTarget: { } target })
        {
            _foreground.Hide();
            return;
        }

        var fromDevice = target.TransformFromDevice;
        var topLeft = fromDevice.Transform(PointToScreen(new Point(0, 0)));
        var bottomRight = fromDevice.Transform(PointToScreen(new Point(ActualWidth, ActualHeight)));
        _foreground.Left = topLeft.X;
        _foreground.Top = topLeft.Y;
        _foreground.Width = bottomRight.X - topLeft.X;
        _foreground.Height = bottomRight.Y - topLeft.Y;
        if (!_foreground.IsVisible)
        {
            _foreground.Show();
        }
    }

    /// <summary>A plain native child window that libvlc renders the video into.</summary>
    private sealed class VideoSurface : HwndHost
    {
        private const int WsChild = 0x40000000;
        private const int WsVisible = 0x10000000;
        private const int WsClipSiblings = 0x04000000;
        private const int WsClipChildren = 0x02000000;

        public event EventHandler? HandleCreated;

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            var hwnd = CreateWindowEx(0, "static", string.Empty, WsChild | WsVisible | WsClipSiblings | WsClipChildren,
                0, 0, 0, 0, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            Dispatcher.BeginInvoke(() => HandleCreated?.Invoke(this, EventArgs.Empty));
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
