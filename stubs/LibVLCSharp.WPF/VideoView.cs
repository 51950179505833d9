// Stand-in for LibVLCSharp.WPF (not served here): VideoView, the control the player's XAML hosts.
// It gives libvlc a native child window to draw into (MediaPlayer.Hwnd) and shows its Content
// above that window. Written from VlcPlayerControl's use of it.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    public static readonly DependencyProperty MediaPlayerProperty =
        DependencyProperty.Register(nameof(MediaPlayer), typeof(MediaPlayer), typeof(VideoView),
            new PropertyMetadata(null, (d, e) => ((VideoView)d).OnMediaPlayerChanged((MediaPlayer?)e.OldValue, (MediaPlayer?)e.NewValue)));

    private readonly VideoSurface _surface = new();
    private readonly ContentPresenter _overlay = new();
    private readonly Grid _root = new();
    private bool _disposed;

    public VideoView()
    {
        _root.Children.Add(_surface);
        _root.Children.Add(_overlay);
        _surface.HandleCreated += (_, _) => AttachPlayer(MediaPlayer);

        // The view draws its own tree (the video surface with the Content over it) instead of a
        // template.
        Template = new ControlTemplate(typeof(VideoView));
        AddVisualChild(_root);
    }

    /// <summary>The player that draws into this view; null detaches it.</summary>
    public MediaPlayer? MediaPlayer
    {
        get => (MediaPlayer?)GetValue(MediaPlayerProperty);
        set => SetValue(MediaPlayerProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override System.Windows.Media.Visual GetVisualChild(int index)
        => index == 0 ? _root : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        _root.Measure(constraint);
        return _root.DesiredSize;
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _root.Arrange(new Rect(arrangeBounds));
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

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (MediaPlayer is { } player)
        {
            player.Hwnd = IntPtr.Zero;
        }
        _surface.Dispose();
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
