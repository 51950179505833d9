/*
 * Code-behind for a toolbar that exposes three bindable flags and raises AddImageRequested when
 * the add-image button is clicked. Hovering the rendered-node selector opens a popup, but only
 * while ShowSaveButton is true. Leaving the selector starts a 180 ms timer that closes the popup,
 * and re-entering the selector before then stops that timer, so a brief exit does not close it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace NorbeTo.UserControls.Painter;

public partial class ImageToolbar : UserControl
{
	/// <summary>
	/// Defaults: IsSaving is false, ShowImageButtons and ShowSaveButton are true.
	/// </summary>
	public static readonly DependencyProperty IsSavingProperty = DependencyProperty.Register(nameof(IsSaving), typeof(bool), typeof(ImageToolbar), new PropertyMetadata(false));
	public static readonly DependencyProperty ShowImageButtonsProperty = DependencyProperty.Register(nameof(ShowImageButtons), typeof(bool), typeof(ImageToolbar), new PropertyMetadata(true));
	public static readonly DependencyProperty ShowSaveButtonProperty = DependencyProperty.Register(nameof(ShowSaveButton), typeof(bool), typeof(ImageToolbar), new PropertyMetadata(true));
	private readonly DispatcherTimer _addRenderedNodePopupCloseTimer;

	public event EventHandler? AddImageRequested;

	public ImageToolbar()
	{
		InitializeComponent();
		// Bound to this control's Dispatcher at Input priority, so Tick runs on the UI thread
		// where the popup may be changed.
		_addRenderedNodePopupCloseTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
		{
			Interval = TimeSpan.FromMilliseconds(180)
		};
		_addRenderedNodePopupCloseTimer.Tick += (_, _) =>
		{
			// Stopping on Tick makes the timer fire once per leave.
			_addRenderedNodePopupCloseTimer.Stop();
			AddRenderedNodePopup.IsOpen = false;
		};
	}

	private void BtnAddImage_Click(object sender, RoutedEventArgs e) => AddImageRequested?.Invoke(this, EventArgs.Empty);

	private void AddRenderedNodeSelector_MouseEnter(object sender, MouseEventArgs e)
	{
		_addRenderedNodePopupCloseTimer.Stop();
		// When ShowSaveButton is false this also closes a popup that is open.
		AddRenderedNodePopup.IsOpen = ShowSaveButton;
	}

	private void AddRenderedNodeSelector_MouseLeave(object sender, MouseEventArgs e)
	{
		// Stopping before starting restarts the full 180 ms interval on every leave.
		_addRenderedNodePopupCloseTimer.Stop();
		_addRenderedNodePopupCloseTimer.Start();
	}

	public bool IsSaving
	{
		get => (bool)GetValue(IsSavingProperty);
		set => SetValue(IsSavingProperty, value);
	}

	public bool ShowImageButtons
	{
		get => (bool)GetValue(ShowImageButtonsProperty);
		set => SetValue(ShowImageButtonsProperty, value);
	}

	public bool ShowSaveButton
	{
		get => (bool)GetValue(ShowSaveButtonProperty);
		set => SetValue(ShowSaveButtonProperty, value);
	}
}
