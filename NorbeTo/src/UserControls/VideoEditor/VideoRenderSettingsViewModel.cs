/*
 * Keeps the applied render settings in Current, separate from a text draft that is edited while
 * the panel is open. Opening copies Current into the draft. Each draft edit re-selects the
 * matching resolution preset and revalidates. Apply commits a valid draft and closes the panel,
 * and Cancel just closes it, so the next opening reloads the draft from Current. The
 * _updatingDraft flag stops the preset handler and the text handlers from triggering each other in
 * a loop.
 */
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Media.Video.Editing;
using NorbeTo.Domain;
namespace NorbeTo.UserControls.VideoEditor;
public sealed record VideoRenderResolutionPreset(string Label, int Width, int Height);

public sealed partial class VideoRenderSettingsViewModel : ObservableObject
{
    private bool _initialized; private bool _updatingDraft;
    public IReadOnlyList<VideoRenderResolutionPreset> Resolutions { get; } =
    [
        new VideoRenderResolutionPreset("1280 × 720 · HD", 1280, 720), new VideoRenderResolutionPreset("1920 × 1080 · Full HD", 1920, 1080),
        new VideoRenderResolutionPreset("2560 × 1440 · QHD", 2560, 1440), new VideoRenderResolutionPreset("3840 × 2160 · 4K", 3840, 2160),
        new VideoRenderResolutionPreset("720 × 1280 · Portrait", 720, 1280), new VideoRenderResolutionPreset("1080 × 1920 · Portrait", 1080, 1920),
        new VideoRenderResolutionPreset("1080 × 1080 · Square", 1080, 1080), new VideoRenderResolutionPreset("Custom", 0, 0)
    ];
    public IReadOnlyList<VideoQuality> Qualities { get; } = Array.AsReadOnly(Enum.GetValues<VideoQuality>());
    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private string widthText = "1920";
    [ObservableProperty] private string heightText = "1080";
    [ObservableProperty] private double selectedFrameRate = 30;
    [ObservableProperty] private bool opticalFlow;
    [ObservableProperty] private VideoQuality selectedQuality = VideoEditorRenderSettings.Default.Quality;
    [ObservableProperty] private VideoRenderResolutionPreset selectedResolution = null!;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasValidationError)), NotifyCanExecuteChangedFor(nameof(ApplyCommand))] private string? validationError;
    public string Summary => $"{Current.Width} × {Current.Height} · {Current.FrameRate.ToString("0.###", CultureInfo.CurrentCulture)} FPS";
    public IReadOnlyList<double> FrameRates => VideoEditorRenderSettings.SupportedFrameRates;
    public bool HasValidationError => ValidationError != null;
    public VideoEditorRenderSettings Current { get; private set; } = VideoEditorRenderSettings.Default;
    public void Initialize(VideoEditorMedia media)
    {
        // Only the first call takes effect, so media passed later does not replace settings
        // derived earlier.
        if (_initialized) return;
        _initialized = true; SetCurrent(VideoEditorRenderSettings.FromMedia(media));
    }
    partial void OnIsOpenChanged(bool value)
    {
        if (!value) return;
        // The flag makes each draft assignment's change hook return early. A single DraftChanged
        // at the end then syncs the preset and the error.
        _updatingDraft = true; WidthText = Current.Width.ToString(CultureInfo.InvariantCulture); HeightText = Current.Height.ToString(CultureInfo.InvariantCulture);
        SelectedFrameRate = Current.FrameRate; OpticalFlow = Current.OpticalFlow; SelectedQuality = Current.Quality; _updatingDraft = false; DraftChanged();
    }
    [RelayCommand]
    private void ToggleOpen() => IsOpen = !IsOpen;
    partial void OnWidthTextChanged(string value) => DraftChanged();
    partial void OnHeightTextChanged(string value) => DraftChanged();
    partial void OnSelectedFrameRateChanged(double value) => DraftChanged();
    partial void OnOpticalFlowChanged(bool value) => DraftChanged();
    partial void OnSelectedQualityChanged(VideoQuality value) => DraftChanged();

    partial void OnSelectedResolutionChanged(VideoRenderResolutionPreset value)
    {
        // The Custom preset has width 0, so choosing it keeps whatever dimensions were typed.
        if (_updatingDraft || value == null || value.Width == 0) return;

        _updatingDraft = true;
        WidthText = value.Width.ToString(CultureInfo.InvariantCulture);
        HeightText = value.Height.ToString(CultureInfo.InvariantCulture);
        _updatingDraft = false;
        DraftChanged();
    }

    private void DraftChanged()
    {
        if (_updatingDraft) return;
        _updatingDraft = true;
        // Text that fails to parse leaves 0.
        int.TryParse(WidthText, out var width);
        int.TryParse(HeightText, out var height);
        // For example, 1080 by 1080 selects Square. 1000 by 1080 matches no entry and falls back
        // to the last entry, Custom.
        SelectedResolution = Resolutions.FirstOrDefault(p => p.Width == width && p.Height == height) ?? Resolutions[^1];
        _updatingDraft = false;
        // This runs after the flag is cleared. Setting the error also refreshes HasValidationError
        // and whether ApplyCommand can execute.
        ValidationError = TryReadDraft(out _, out var error) ? null : error;
    }

    private bool TryReadDraft(out VideoEditorRenderSettings settings, out string? error)
    {
        // The out value is Current whenever parsing fails.
        settings = Current;
        // Parsing here uses the invariant culture. The error message comes from the settings type
        // unless a number cannot be read.
        if (!int.TryParse(WidthText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) || !int.TryParse(HeightText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
        { error = "Enter a whole number for width and height."; return false; }
        settings = new VideoEditorRenderSettings(width, height, SelectedFrameRate, SelectedQuality, OpticalFlow);
        error = settings.ValidationError;
        return error == null;
    }

    private bool CanApply() => !HasValidationError;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private void Apply()
    {
        // The draft is validated again at apply time, and a failure is reported instead of
        // committed.
        if (!TryReadDraft(out var settings, out var error)) { ValidationError = error; return; }
        SetCurrent(settings);
        IsOpen = false;
    }

    [RelayCommand]
    private void Cancel() => IsOpen = false;

    private void SetCurrent(VideoEditorRenderSettings settings)
    {
        // Current's setter raises no notice itself, so both Current and the dependent Summary are
        // announced here.
        Current = settings;
        OnPropertyChanged(nameof(Current));
        OnPropertyChanged(nameof(Summary));
    }
}
