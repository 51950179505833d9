// Stand-in for WPF-UI 4.x (not served here): the snackbar (a short notice with a title, a message
// and an icon that hides itself after a timeout) and the presenter that shows one at a time. Its
// look is in Resources/Controls.xaml.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public class Snackbar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(object), typeof(Snackbar), new PropertyMetadata(null));

    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(IconElement), typeof(Snackbar), new PropertyMetadata(null));

    public static readonly DependencyProperty AppearanceProperty =
        DependencyProperty.Register(nameof(Appearance), typeof(ControlAppearance), typeof(Snackbar),
            new PropertyMetadata(ControlAppearance.Secondary));

    public static readonly DependencyProperty TimeoutProperty =
        DependencyProperty.Register(nameof(Timeout), typeof(TimeSpan), typeof(Snackbar), new PropertyMetadata(TimeSpan.FromSeconds(2)));

    public static readonly DependencyProperty ContentForegroundProperty =
        DependencyProperty.Register(nameof(ContentForeground), typeof(Brush), typeof(Snackbar), new PropertyMetadata(null));

    static Snackbar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));
    }

    public Snackbar(SnackbarPresenter presenter)
    {
        Presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
    }

    protected SnackbarPresenter Presenter { get; }

    public object? Title
    {
        get => GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public IconElement? Icon
    {
        get => (IconElement?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    /// <summary>How long the snackbar stays up.</summary>
    public TimeSpan Timeout
    {
        get => (TimeSpan)GetValue(TimeoutProperty);
        set => SetValue(TimeoutProperty, value);
    }

    /// <summary>The colour of the message, set by the appearance.</summary>
    public Brush? ContentForeground
    {
        get => (Brush?)GetValue(ContentForegroundProperty);
        set => SetValue(ContentForegroundProperty, value);
    }

    /// <summary>Shows the snackbar in its presenter: at once (hiding the current one), or after those queued before it.</summary>
    public void Show(bool immediately = false)
    {
        if (immediately)
        {
            Presenter.ImmediatelyDisplay(this);
        }
        else
        {
            Presenter.AddToQueue(this);
        }
    }
}

/// <summary>Shows the snackbars given to it one after another, each for its timeout.</summary>
public class SnackbarPresenter : ContentPresenter
{
    private readonly Queue<Snackbar> _queue = new();
    private CancellationTokenSource? _currentTimeout;
    private bool _isShowing;

    internal void AddToQueue(Snackbar snackbar)
    {
        _queue.Enqueue(snackbar);
        if (!_isShowing)
        {
            _ = ShowQueuedAsync();
        }
    }

    internal void ImmediatelyDisplay(Snackbar snackbar)
    {
        var queued = _queue.ToArray();
        _queue.Clear();
        _queue.Enqueue(snackbar);
        foreach (var waiting in queued)
        {
            _queue.Enqueue(waiting);
        }

        if (_isShowing)
        {
            _currentTimeout?.Cancel();
        }
        else
        {
            _ = ShowQueuedAsync();
        }
    }

    /// <summary>Hides the snackbar shown now; the next queued one follows.</summary>
    public Task HideCurrent()
    {
        _currentTimeout?.Cancel();
        Content = null;
        return Task.CompletedTask;
    }

    private async Task ShowQueuedAsync()
    {
        _isShowing = true;
        try
        {
            while (_queue.TryDequeue(out var snackbar))
            {
                using var timeout = new CancellationTokenSource();
                _currentTimeout = timeout;
                Content = snackbar;
                try
                {
                    await Task.Delay(snackbar.Timeout, timeout.Token);
                }
                catch (OperationCanceledException)
                {
                }
                _currentTimeout = null;
                if (ReferenceEquals(Content, snackbar))
                {
                    Content = null;
                }
            }
        }
        finally
        {
            _isShowing = false;
        }
    }
}
