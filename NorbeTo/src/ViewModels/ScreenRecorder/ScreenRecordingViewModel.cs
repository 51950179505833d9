/*
 * Drives a screen recorder panel: the user picks either a display area (whole display or a custom
 * rectangle with an aspect ratio) or a single application window, edits draft settings, then
 * records through a countdown and imports the result into the video editor. Source lists come from
 * the display and window providers, and the feedback service both shows the preview outline and
 * reports back dragged regions through RegionChanged, which become the applied region. StartAsync
 * runs countdown, border and recorder start, then hands the session to ObserveSessionAsync, which
 * waits for the output file, resets the controls and imports it. The flags _busy, _stopping,
 * _session, _startupCancellation and _lifetime together gate every command, so NotifyState must
 * follow any change to them. Shutdown is ordered: RequestShutdown cancels the lifetime token, and
 * FinishAsync then waits for start, recorder stop, observation and stop in turn.
 */
using System.IO;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NorbeTo.Core.Models.ScreenRecorder;
using NorbeTo.Core.Services.Abstractions.ScreenRecorder;
using NorbeTo.Core.Services.ScreenRecorder;
using NorbeTo.Domain;
using System.Collections.ObjectModel;
using System.Diagnostics;
using NorbeTo.Services.Video;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace NorbeTo.ViewModels.ScreenRecorder;

public partial class ScreenRecordingViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Entire-screen method choices with their display labels; SingleAppMethods reuses the entry at
    /// index 2, so this order matters.
    /// </summary>
    private static readonly IReadOnlyList<KeyValuePair<ScreenRecordingMethod, string>> EntireScreenMethods =
    [
        new(ScreenRecordingMethod.Auto, "Auto"),
        new(ScreenRecordingMethod.GraphicsCapture, "Method 1"),
        new(ScreenRecordingMethod.GdiBitBlt, "Method 2")
    ];

    /// <summary>
    /// Single-app mode lists only the GdiBitBlt entry, matching EffectiveRecordingMethod, so the
    /// lookup in SettingsSummary finds it in that mode.
    /// </summary>
    private static readonly IReadOnlyList<KeyValuePair<ScreenRecordingMethod, string>> SingleAppMethods =
    [
        EntireScreenMethods[2]
    ];

    private readonly IScreenRecorderService _recorder;
    private readonly ICaptureDisplayProvider _displays;
    private readonly ICaptureWindowProvider _windows;
    private readonly IScreenRecordingFeedbackService _feedback;
    private readonly ScreenRecorderOptions _options;
    private readonly IVideoEditorWindowService _videoEditorWindowService;
    private readonly ILogger<ScreenRecordingViewModel> _logger;
    /// <summary>
    /// Cancelled by RequestShutdown; after that CanEditSource and CanStop stay false, and its token
    /// is the parent of each startup cancellation source and of the import call.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Refreshes ElapsedText every 250 ms from the session's recorded duration; started only while
    /// a session runs and the panel is not minimized.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// Applied capture area for entire-screen mode; null until a display is chosen, and CanStart
    /// needs it.
    /// </summary>
    private ScreenCaptureRegion? _region;
    /// <summary>
    /// Applied settings; the Selected* properties are draft copies edited in the settings panel and
    /// only copied here by ApplySettings.
    /// </summary>
    private ScreenRecordingSettings _recordingSettings =
        new(ScreenRecordingSettings.DefaultQuality, ScreenRecordingSettings.DefaultFrameRate, ScreenRecordingMethod.Auto);
    /// <summary>
    /// Set when the recorder start succeeds and cleared in ObserveSessionAsync's finally; while
    /// non-null, editing is locked.
    /// </summary>
    private ScreenRecordingSession? _session;
    private Task? _observation;
    /// <summary>
    /// _busy locks editing during start and stop; when StartAsync ends it takes _stopping's value,
    /// so a stop still in flight keeps the controls locked.
    /// </summary>
    private bool _busy;
    private bool _stopping;
    /// <summary>
    /// True only while the countdown is pending; StopAsync cancels startup only in this phase and
    /// otherwise lets the start finish before stopping the recorder.
    /// </summary>
    private bool _isCountingDown;
    private bool _isPanelMinimized;
    private ScreenCaptureAspectRatio _aspectRatio = ScreenCaptureAspectRatio.Custom;
    /// <summary>
    /// Set while ApplyPreviewRegion switches SelectedDisplay, so OnSelectedDisplayChanged does not
    /// replace the incoming region with the whole display.
    /// </summary>
    private bool _applyingPreviewRegion;
    /// <summary>
    /// Non-null only while StartAsync runs; its presence lets CanStop be true before a session
    /// exists.
    /// </summary>
    private CancellationTokenSource? _startupCancellation;

    [ObservableProperty] private ScreenCaptureMode _mode;
    [ObservableProperty] private IReadOnlyList<CaptureDisplay> _availableDisplays = Array.Empty<CaptureDisplay>();
    [ObservableProperty] private IReadOnlyList<CaptureWindow> _availableWindows = Array.Empty<CaptureWindow>();
    [ObservableProperty] private CaptureDisplay? _selectedDisplay;
    [ObservableProperty] private CaptureWindow? _selectedWindow;
    [ObservableProperty] private bool _isCustomArea;
    [ObservableProperty] private bool _isCompact;
    [ObservableProperty] private bool _isSettingsOpen;
    [ObservableProperty] private bool _captureCursor = true;
    [ObservableProperty] private VideoQuality _selectedQuality = ScreenRecordingSettings.DefaultQuality;
    [ObservableProperty] private int _selectedFrameRate = ScreenRecordingSettings.DefaultFrameRate;
    [ObservableProperty] private ScreenRecordingMethod _selectedRecordingMethod;
    [ObservableProperty] private ScreenCaptureAspectRatio _selectedAspectRatio = ScreenCaptureAspectRatio.Custom;
    /// <summary>
    /// Applied hide-recorder flag; the Selected* counterpart below is the settings panel draft.
    /// </summary>
    [ObservableProperty] private bool _hideRecorderInRecording = true;
    [ObservableProperty] private bool _selectedHideRecorderInRecording = true;
    [NotifyPropertyChangedFor(nameof(HasError))]
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private string _areaDescription = "No display available";
    [ObservableProperty] private string _elapsedText = "00:00:00";

    public IReadOnlyList<VideoQuality> Qualities { get; } = Array.AsReadOnly(Enum.GetValues<VideoQuality>());

    public ScreenRecordingViewModel(
        IScreenRecorderService recorder,
        ICaptureDisplayProvider displays,
        ICaptureWindowProvider windows,
        IScreenRecordingFeedbackService feedback,
        ScreenRecorderOptions options,
        IVideoEditorWindowService videoEditorWindowService,
        ILogger<ScreenRecordingViewModel> logger)
    {
        _recorder = recorder;
        _displays = displays;
        _windows = windows;
        _feedback = feedback;
        _options = options;
        _videoEditorWindowService = videoEditorWindowService;
        _logger = logger;
        // Both handlers are detached in Dispose.
        _timer.Tick += UpdateElapsed;
        _feedback.RegionChanged += OnPreviewRegionChanged;
    }

    public event EventHandler? MinimizeRequested;

    /// <summary>
    /// Excluded from the window list so the recorder cannot pick its own window.
    /// </summary>
    internal IntPtr RecorderWindowHandle { get; set; }

    public bool IsEntireWindow => Mode == ScreenCaptureMode.EntireWindow;
    public bool IsSingleApp => Mode == ScreenCaptureMode.SingleApp;
    public string OutputPath => _options.OutputDirectory;
    public IReadOnlyList<int> FrameRates => ScreenRecordingSettings.SupportedFrameRates;
    public IReadOnlyList<ScreenCaptureAspectRatio> AspectRatios => ScreenCaptureAspectRatio.Supported;
    public IReadOnlyList<KeyValuePair<ScreenRecordingMethod, string>> RecordingMethods =>
        IsSingleApp ? SingleAppMethods : EntireScreenMethods;
    /// <summary>
    /// Single-app capture always uses GdiBitBlt, while the stored method is kept so switching back
    /// to entire-screen mode restores it.
    /// </summary>
    private ScreenRecordingMethod EffectiveRecordingMethod =>
        IsSingleApp ? ScreenRecordingMethod.GdiBitBlt : _recordingSettings.Method;
    /// <summary>
    /// With a frame rate of 30 and method GdiBitBlt the middle reads "30 FPS · Method 2"; the
    /// aspect ratio label is appended only in entire-screen mode.
    /// </summary>
    public string SettingsSummary =>
        $"{_recordingSettings.Quality} · {_recordingSettings.FrameRate} FPS" +
        $" · {RecordingMethods.First(method => method.Key == EffectiveRecordingMethod).Value}" +
        (IsEntireWindow ? " · " + _aspectRatio.Label : string.Empty);
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    /// <summary>
    /// False in the compact recording view, while busy, while a session exists, or after shutdown;
    /// UpdatePreview and NotifyState also key off it.
    /// </summary>
    public bool CanEditSource => !IsCompact && !_busy && _session is null && !_lifetime.IsCancellationRequested;
    private bool CanStart => CanEditSource && (IsSingleApp ? SelectedWindow is not null : _region is not null);
    /// <summary>
    /// Stop is allowed during startup (countdown or recorder start) as well as during a session,
    /// but not twice at once.
    /// </summary>
    private bool CanStop => !_stopping && (_startupCancellation is not null || _session is not null) && !_lifetime.IsCancellationRequested;
    private bool CanSelectArea => CanEditSource && IsEntireWindow && SelectedDisplay is not null;

    /// <summary>
    /// Repeated calls with the same value do nothing. Minimizing closes settings, stops the timer
    /// and suspends feedback; restoring refreshes the elapsed text at once and restarts the timer
    /// only while the session's completion is pending. Feedback failures are reported, not thrown.
    /// </summary>
    internal void SetPanelMinimized(bool isMinimized)
    {
        if (_isPanelMinimized == isMinimized)
        {
            return;
        }

        _isPanelMinimized = isMinimized;
        if (isMinimized)
        {
            IsSettingsOpen = false;
            _timer.Stop();
        }
        else if (_session?.Completion is { IsCompleted: false })
        {
            UpdateElapsed(this, EventArgs.Empty);
            _timer.Start();
        }

        try
        {
            _feedback.SetSuspended(isMinimized);
        }
        catch (Exception exception)
        {
            ReportError(exception);
        }
    }

    /// <summary>
    /// Ignored while editing is locked. The computed mode properties get explicit notifications,
    /// and the draft method is reset so single-app mode shows the forced GdiBitBlt entry.
    /// </summary>
    public void SelectMode(ScreenCaptureMode mode)
    {
        if (!CanEditSource)
            return;
        IsSettingsOpen = false;
        Mode = mode;
        OnPropertyChanged(nameof(IsEntireWindow));
        OnPropertyChanged(nameof(IsSingleApp));
        OnPropertyChanged(nameof(RecordingMethods));
        SelectedRecordingMethod = EffectiveRecordingMethod;
        OnPropertyChanged(nameof(SettingsSummary));
        // Called directly rather than through the command so the list for the new mode loads
        // immediately.
        RefreshSources();
    }

    /// <summary>
    /// Reloads the list for the current mode and keeps the previous selection when still present,
    /// else the first entry, else null; an empty list sets an explanatory error instead of
    /// throwing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditSource))]
    private void RefreshSources()
    {
        ErrorMessage = string.Empty;
        try
        {
            if (IsSingleApp)
            {
                var previous = SelectedWindow;
                AvailableWindows = _windows.GetWindows()
                    .Where(window => window.Handle != RecorderWindowHandle)
                    .ToArray();
                // A window is kept only when both handle and process ID match the previous one.
                SelectedWindow = AvailableWindows.FirstOrDefault(window =>
                    previous is not null && window.Handle == previous.Handle && window.ProcessId == previous.ProcessId) ??
                    AvailableWindows.FirstOrDefault();
                ErrorMessage = AvailableWindows.Count == 0
                    ? $"No application windows of at least {_options.MinimumDimension} × {_options.MinimumDimension} px are available. " +
                      "Restore or enlarge the application window and refresh the list."
                    : string.Empty;
            }
            else
            {
                var previous = SelectedDisplay;
                AvailableDisplays = _displays.GetDisplays();
                // The generated setter raises no change for an equal display, so an unchanged
                // display keeps its custom area; a different one triggers OnSelectedDisplayChanged
                // and resets to the whole display.
                SelectedDisplay = AvailableDisplays.FirstOrDefault(display => display == previous) ?? AvailableDisplays.FirstOrDefault();
                ErrorMessage = AvailableDisplays.Count == 0
                    ? "No desktop display is available for recording."
                    : string.Empty;
            }
        }
        catch (Exception exception)
        {
            ReportError(exception);
        }

        NotifyState();
        UpdatePreview();
    }

    [RelayCommand(CanExecute = nameof(CanEditSource))]
    private void ToggleSettings() => IsSettingsOpen = !IsSettingsOpen;

    /// <summary>
    /// Builds and validates everything before touching applied state, so an invalid setting or a
    /// region that cannot be fitted leaves the previous settings intact and only reports the error.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanEditSource))]
    private void ApplySettings()
    {
        try
        {
            var settings = new ScreenRecordingSettings(
                SelectedQuality,
                SelectedFrameRate,
                IsSingleApp ? _recordingSettings.Method : SelectedRecordingMethod);
            settings.Validate();
            var aspectRatioChanged = IsEntireWindow && SelectedAspectRatio != _aspectRatio;
            ScreenCaptureRegion? fittedRegion = null;
            if (aspectRatioChanged && _region is not null)
            {
                // Refits the live preview region when the user has dragged one, else the applied
                // region, to the new aspect ratio.
                fittedRegion = SelectedAspectRatio.FitRegion(
                    _feedback.GetPreviewRegion() ?? _region,
                    _options.MinimumDimension);
                fittedRegion.Validate(_options.MinimumDimension);
            }

            _recordingSettings = settings;
            if (aspectRatioChanged)
            {
                _aspectRatio = SelectedAspectRatio;
            }
            if (fittedRegion is not null)
            {
                ApplyPreviewRegion(fittedRegion);
            }
            HideRecorderInRecording = SelectedHideRecorderInRecording;
            OnPropertyChanged(nameof(SettingsSummary));
            IsSettingsOpen = false;
            ErrorMessage = string.Empty;
            if (aspectRatioChanged)
            {
                UpdatePreview();
            }
        }
        catch (Exception exception)
        {
            ReportError(exception);
        }
    }

    [RelayCommand]
    private void CancelSettings() => IsSettingsOpen = false;

    /// <summary>
    /// Resets to a region covering the whole selected display from 0,0; a 1920 × 1080 display gives
    /// "1920 × 1080 px".
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectArea))]
    private void UseEntireDisplay()
    {
        IsCustomArea = false;
        _region = SelectedDisplay is null ? null : new ScreenCaptureRegion(SelectedDisplay, 0, 0, SelectedDisplay.Width, SelectedDisplay.Height);
        AreaDescription = _region is null ? "No display available" : $"{_region.Width} × {_region.Height} px";
        NotifyState();
        UpdatePreview();
    }

    /// <summary>
    /// First adopts any region already dragged in the preview; if that is custom, nothing more is
    /// done. Otherwise it builds a centred region a third of the display, at least the minimum
    /// dimension and at most the display size, then fits it to the aspect ratio. For 1920 × 1080
    /// with a minimum of 100: 640 × 360 at (640, 360).
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSelectArea))]
    private void SelectArea()
    {
        if (IsCustomArea || SelectedDisplay is null)
            return;

        try
        {
            var draftRegion = _feedback.GetPreviewRegion();
            if (draftRegion is not null)
            {
                ApplyPreviewRegion(draftRegion);
            }
            if (IsCustomArea)
                return;
            var display = SelectedDisplay!;
            // A display that vanished or changed since the list was loaded is rejected: the list
            // is reloaded and the user asked to check the area.
            if (!_displays.GetDisplays().Contains(display))
            {
                RefreshSources();
                ErrorMessage = "The display layout changed. Check the recording area and try again.";
                return;
            }
            var width = Math.Min(display.Width, Math.Max(_options.MinimumDimension, display.Width / 3));
            var height = Math.Min(display.Height, Math.Max(_options.MinimumDimension, display.Height / 3));
            var region = new ScreenCaptureRegion(display, (display.Width - width) / 2, (display.Height - height) / 2, width, height);
            region = _aspectRatio.FitRegion(region, _options.MinimumDimension);
            region.Validate(_options.MinimumDimension);
            _region = region;
            IsCustomArea = true;
            AreaDescription = $"{region.Width} × {region.Height} px";
            ErrorMessage = string.Empty;
        }
        catch (Exception exception)
        {
            ReportError(exception);
        }

        NotifyState();
        UpdatePreview();
    }

    /// <summary>
    /// A user-chosen display resets the area to the whole display; skipped while ApplyPreviewRegion
    /// is switching displays itself.
    /// </summary>
    partial void OnSelectedDisplayChanged(CaptureDisplay? value)
    {
        if (!_applyingPreviewRegion)
        {
            UseEntireDisplay();
        }
    }

    partial void OnSelectedWindowChanged(CaptureWindow? value)
    {
        NotifyState();
        UpdatePreview();
    }

    /// <summary>
    /// Opening the panel copies applied values into the drafts, so closing via CancelSettings
    /// discards any edits.
    /// </summary>
    partial void OnIsSettingsOpenChanged(bool value)
    {
        if (!value)
        {
            return;
        }

        SelectedQuality = _recordingSettings.Quality;
        SelectedFrameRate = _recordingSettings.FrameRate;
        SelectedRecordingMethod = EffectiveRecordingMethod;
        SelectedHideRecorderInRecording = HideRecorderInRecording;
        SelectedAspectRatio = _aspectRatio;
    }

    /// <summary>
    /// Only while editing is allowed; during recording StartAsync manages the border. Shows the
    /// window or region outline, else hides it.
    /// </summary>
    private void UpdatePreview()
    {
        if (!CanEditSource)
        {
            return;
        }

        try
        {
            if (IsSingleApp && SelectedWindow is not null)
            {
                _feedback.ShowPreview(SelectedWindow);
            }
            else if (IsEntireWindow && _region is not null)
            {
                _feedback.ShowPreview(_region, _aspectRatio);
            }
            else
            {
                _feedback.HideRecordingBorder();
            }
        }
        catch (Exception exception)
        {
            ReportError(exception);
        }
    }

    /// <summary>
    /// Takes regions the user drags in the preview, ignored while locked or in single-app mode.
    /// </summary>
    private void OnPreviewRegionChanged(object? sender, ScreenCaptureRegion region)
    {
        if (!CanEditSource || !IsEntireWindow)
        {
            return;
        }

        ApplyPreviewRegion(region);
    }

    /// <summary>
    /// Adopts a region, switching to its display if needed. An unknown display replaces any listed
    /// entry with the same device name and is appended, so the selection can hold it. A region
    /// equal to the full display bounds counts as not custom.
    /// </summary>
    private void ApplyPreviewRegion(ScreenCaptureRegion region)
    {
        if (SelectedDisplay != region.Display)
        {
            _applyingPreviewRegion = true;
            try
            {
                if (!AvailableDisplays.Contains(region.Display))
                {
                    var displays = new List<CaptureDisplay>();
                    displays.AddRange(AvailableDisplays.Where(display =>
                        display.DeviceName != region.Display.DeviceName));
                    displays.Add(region.Display);
                    AvailableDisplays = new System.Collections.ObjectModel.ReadOnlyCollection<CaptureDisplay>(displays);
                }
                SelectedDisplay = region.Display;
            }
            finally
            {
                _applyingPreviewRegion = false;
            }
            NotifyState();
        }

        _region = region;
        IsCustomArea = region.X != 0 || region.Y != 0 ||
            region.Width != region.Display.Width || region.Height != region.Display.Height;
        AreaDescription = $"{region.Width} × {region.Height} px";
    }

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartAsync()
    {
        // Snapshots the settings with the effective method before any awaits.
        var settings = _recordingSettings with { Method = EffectiveRecordingMethod };
        using var startupCancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _startupCancellation = startupCancellation;
        _isCountingDown = true;
        _busy = true;
        _observation = null;
        ErrorMessage = string.Empty;
        ElapsedText = "Countdown";
        IsCompact = true;
        // Start is now disabled and Stop enabled, since _startupCancellation is set.
        NotifyState();
        try
        {
            // A region dragged but not yet reported is adopted so the recording matches the
            // visible outline.
            if (IsEntireWindow && _feedback.GetPreviewRegion() is { } draftRegion)
            {
                ApplyPreviewRegion(draftRegion);
            }
            await ShowCountdownAsync(startupCancellation.Token);
            // Cancellation that arrives as the countdown completes still prevents the recorder
            // from starting.
            startupCancellation.Token.ThrowIfCancellationRequested();
            _isCountingDown = false;

            ElapsedText = "Starting…";
            if (IsSingleApp)
            {
                _feedback.ShowRecordingBorder(SelectedWindow!);
            }
            else
            {
                _feedback.ShowRecordingBorder(_region!);
            }

            _session = IsSingleApp
                ? await _recorder.StartAsync(SelectedWindow!, settings, CaptureCursor, startupCancellation.Token)
                : await _recorder.StartAsync(_region!, settings, CaptureCursor, startupCancellation.Token);
            UpdateElapsed(this, EventArgs.Empty);
            if (!_isPanelMinimized)
            {
                _timer.Start();
            }
            _observation = ObserveSessionAsync(_session);
        }
        catch (OperationCanceledException) when (startupCancellation.IsCancellationRequested) { }
        catch (Exception exception) { ReportError(exception); }
        finally
        {
            // Without a session the compact view and border are undone here; with one,
            // ObserveSessionAsync does it later.
            if (_session is null)
            {
                ResetRecordingControls();
            }
            _startupCancellation = null;
            _isCountingDown = false;
            _busy = _stopping;
            NotifyState();
            UpdatePreview();
        }
    }

    /// <summary>
    /// Validates the source before counting down: the window through the provider, or the region's
    /// display against the current list plus the region's minimum size.
    /// </summary>
    private Task ShowCountdownAsync(CancellationToken cancellationToken)
    {
        if (IsSingleApp)
        {
            _windows.Validate(SelectedWindow!);
            return _feedback.ShowCountdownAsync(SelectedWindow!, cancellationToken);
        }

        if (!_displays.GetDisplays().Contains(_region!.Display))
        {
            RefreshSources();
            throw new InvalidOperationException("The display layout changed. Check the recording area and try again.");
        }

        _region!.Validate(_options.MinimumDimension);
        return _feedback.ShowCountdownAsync(_region, cancellationToken);
    }

    /// <summary>
    /// Awaits the session's output path, resets the controls, then imports unless shutting down.
    /// The finally clears the session even when completion or import fails, which unlocks editing.
    /// </summary>
    private async Task ObserveSessionAsync(ScreenRecordingSession session)
    {
        try
        {
            var outputPath = await session.Completion;
            ResetRecordingControls();
            if (!_lifetime.IsCancellationRequested)
            {
                await ImportRecordingAsync(outputPath);
            }
        }
        catch (Exception exception) { ReportError(exception); }
        finally
        {
            ResetRecordingControls();
            _session = null;
            _observation = null;
            NotifyState();
            UpdatePreview();
        }
    }

    private void ResetRecordingControls()
    {
        _feedback.HideRecordingBorder();
        _timer.Stop();
        ElapsedText = "00:00:00";
        IsCompact = false;
    }

    /// <summary>
    /// When the editor accepts the file and the app is not shutting down, the panel asks to be
    /// minimized; a failure keeps the file and says where.
    /// </summary>
    private async Task ImportRecordingAsync(string path)
    {
        ErrorMessage = string.Empty;
        try
        {
            if (await _videoEditorWindowService.AddFileAsync(path, _lifetime.Token, allowDiscard: true) &&
                !_lifetime.IsCancellationRequested)
            {
                MinimizeRequested?.Invoke(this, EventArgs.Empty);
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception exception)
        {
            ReportError(exception);
            ErrorMessage = "Recording remains in the recordings folder: " + exception.Message;
        }
    }

    /// <summary>
    /// Locks the controls first. During startup it cancels only the countdown, then waits for the
    /// start to settle before stopping the recorder, and waits for the observation so the import
    /// has finished before unlocking. Failures return to the normal view.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopAsync()
    {
        _stopping = true;
        _busy = true;
        NotifyState();
        try
        {
            if (_startupCancellation is not null)
            {
                if (_isCountingDown)
                {
                    _startupCancellation.Cancel();
                }
                if (StartCommand.ExecutionTask is { } starting)
                {
                    await starting;
                }
            }
            await _recorder.StopAsync();
            if (_observation is not null)
                await _observation;
        }
        catch (Exception exception) { ReportError(exception); IsCompact = false; }
        finally
        {
            _stopping = false;
            _busy = false;
            NotifyState();
            UpdatePreview();
        }
    }

    /// <summary>
    /// Returns whether closing may proceed: true when nothing was recording, or when stopping left
    /// no error. An active recording whose import failed returns false.
    /// </summary>
    internal async Task<bool> StopForCloseAsync()
    {
        var wasActive = IsCompact;
        if (StopCommand.CanExecute(null))
        {
            await StopCommand.ExecuteAsync(null);
        }
        else if (StopCommand.ExecutionTask is { IsCompleted: false } stopping)
        {
            await stopping;
        }

        if (_observation is not null)
            await _observation;
        return !wasActive || !HasError;
    }

    /// <summary>
    /// Cancels the lifetime token, which aborts the countdown, recorder start and import, and
    /// permanently disables editing and stop.
    /// </summary>
    internal void RequestShutdown()
    {
        _lifetime.Cancel();
        _feedback.HideRecordingBorder();
        NotifyState();
    }

    /// <summary>
    /// Cancels first so a pending start ends quickly, then stops the recorder; the finally still
    /// waits for observation and any stop command when the recorder stop throws.
    /// </summary>
    internal async Task FinishAsync()
    {
        RequestShutdown();
        try
        {
            if (StartCommand.ExecutionTask is { } starting)
            {
                await starting;
            }
            await _recorder.StopAsync();
        }
        finally
        {
            if (_observation is not null)
            {
                await _observation;
            }
            if (StopCommand.ExecutionTask is { } stopping)
            {
                await stopping;
            }
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        try
        {
            // Creates the folder first so the shell open has a folder to show before any recording
            // exists.
            Directory.CreateDirectory(_options.OutputDirectory);
            Process.Start(new ProcessStartInfo(_options.OutputDirectory) { UseShellExecute = true });
        }
        catch (Exception exception) { ReportError(exception); }
    }

    private void UpdateElapsed(object? sender, EventArgs e)
    {
        // With no session the text reads zero; 3725 seconds reads "01:02:05".
        var elapsed = _session?.RecordedDuration ?? TimeSpan.Zero;
        ElapsedText = elapsed.ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Logs with the calling member's name and the current capture context, then shows the message
    /// to the user.
    /// </summary>
    private void ReportError(Exception exception, [CallerMemberName] string operation = "")
    {
        _logger.LogError(
            exception,
            "Screen recorder failed during {Operation}. Mode={Mode}; Region={Region}; WindowHandle={WindowHandle}; CustomArea={CustomArea}; FrameRate={FrameRate}; Quality={Quality}; CaptureCursor={CaptureCursor}.",
            operation,
            Mode,
            _region,
            SelectedWindow?.Handle,
            IsCustomArea,
            _recordingSettings.FrameRate,
            _recordingSettings.Quality,
            CaptureCursor);
        ErrorMessage = exception.Message;
    }

    /// <summary>
    /// Must run after any change to the gating flags so command availability refreshes; also closes
    /// the settings panel once editing is locked.
    /// </summary>
    private void NotifyState()
    {
        if (!CanEditSource)
        {
            IsSettingsOpen = false;
        }
        OnPropertyChanged(nameof(CanEditSource));
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        SelectAreaCommand.NotifyCanExecuteChanged();
        UseEntireDisplayCommand.NotifyCanExecuteChanged();
        RefreshSourcesCommand.NotifyCanExecuteChanged();
        ToggleSettingsCommand.NotifyCanExecuteChanged();
        ApplySettingsCommand.NotifyCanExecuteChanged();
    }

    public void Dispose()
    {
        IsSettingsOpen = false;
        _feedback.RegionChanged -= OnPreviewRegionChanged;
        _feedback.Dispose();
        _timer.Stop();
        _timer.Tick -= UpdateElapsed;
        _lifetime.Dispose();
    }
}
