/*
 * Backs a dialog that creates a prompt preset or edits an existing one, and builds parameter
 * tokens that the view inserts into the prompt text. `LoadForEdit` switches the dialog into edit
 * mode by setting `EditingId`; while it is null, `Save` creates a preset instead of updating one.
 * Each `Open*` command resets the popup state, and `ConfirmPromptParameter` validates the input,
 * formats the token and raises `PromptParameterInsertionRequested` with the caret index captured
 * when the popup opened. `Save` sends a create or update request, first re-encoding any chosen
 * thumbnail to JPEG bytes on a background thread. `IsSaving` disables both `Save` and `Close`
 * while a request is in flight.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Wpf.Ui;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using NorbeTo.Core.ApplicationConfiguration;
using NorbeTo.Core.ClientConfiguration;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Prompts.Formatting;
using NorbeTo.Core.Prompts.Models;
using NorbeTo.Core.Utils;
using NorbeTo.Services.Pulse;
using NorbeTo.ViewModels.Presets.Parameters;
using NorbeTo.Core.Extensions;
using System.Threading; 
using System.Windows;
using System.Windows.Media.Imaging;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.Presets;

public partial class AddPresetViewModel : ObservableObject
{
    private readonly ServerHttpClient _serverHttpClient;
    /// <summary>
    /// Optional; every error report goes through `?.`, so without a snackbar service, failures in
    /// `Save` are silent.
    /// </summary>
    private readonly ISnackbarService? _snackbar;

	private readonly IUiPulseService _uiPulseService;

    [ObservableProperty] private Guid? _editingId;
    /// <summary>
    /// Only meaningful in edit mode; it is set by `ClearThumbnail` when a preset is loaded and
    /// cleared again by `LoadThumbnail` or `LoadForEdit`.
    /// </summary>
    [ObservableProperty] private bool _removeThumbnail;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string? _description;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string? _title;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string? _prompt;

    /// <summary>
    /// Holds either the server thumbnail URL from `LoadForEdit` or a local file path from
    /// `LoadThumbnail`; `HasThumbnail` is derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasThumbnail))]
    private string? _thumbnailPreviewSource;

    [ObservableProperty] private System.Windows.Media.Imaging.BitmapImage? _thumbnailImage;

    /// <summary>
    /// Local file chosen by the user; `Save` uploads a thumbnail only when this is set, not when
    /// the preview comes from the server URL.
    /// </summary>
    [ObservableProperty] private string? _thumbnailPath;

    /// <summary>
    /// Stays true after a successful save, because `finally` resets it only when the window is not
    /// closing, so neither command can run again during the close.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(CloseCommand))]
    private bool _isSaving;

    [ObservableProperty] private bool _isPromptParameterPopupVisible;

    /// <summary>
    /// Changing the mode re-raises every mode-dependent property, so the popup switches sections
    /// and its title in one update.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PromptParameterTitle))]
    [NotifyPropertyChangedFor(nameof(IsPromptItemListVisible))]
    [NotifyPropertyChangedFor(nameof(IsPromptNumberListVisible))]
    [NotifyPropertyChangedFor(nameof(IsPromptIconsItemListVisible))]
    [NotifyPropertyChangedFor(nameof(PromptIconsListDescription))]
    [NotifyPropertyChangedFor(nameof(IsPromptSliderVisible))]
    private PromptParameterType _promptParameterPopupMode;

    [ObservableProperty] private string? _promptParameterError;
    [ObservableProperty] private string? _promptParameterKey;
    [ObservableProperty] private string? _promptNumberFrom;
    [ObservableProperty] private string? _promptNumberTo;

    /// <summary>
    /// Kept as strings so the text boxes can hold invalid input; `BuildSliderParameter` parses them
    /// only on confirm. `OpenPromptParameterPopup` restores these same defaults.
    /// </summary>
    [ObservableProperty] private string _promptSliderMinimum = "0";
    [ObservableProperty] private string _promptSliderMaximum = "100";
    [ObservableProperty] private string _promptSliderStep = "1";
    [ObservableProperty] private string _promptSliderDefaultValue = "50";
	
	public AddPresetViewModel(
		ServerHttpClient serverHttpClient,
		IUiPulseService uiPulseService,
		ISnackbarService? snackbarService = null)
    {
        _serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
        _uiPulseService = uiPulseService ?? throw new ArgumentNullException(nameof(uiPulseService));
		
		_snackbar = snackbarService;
    }

    public int TitleMaxLength => 64;

    public int PromptMaxLength => 20_000;

    public ObservableCollection<PromptParameterListItemViewModel> PromptParameterListItems { get; } = [];
    public ObservableCollection<PromptIconListItemViewModel> PromptIconListItems { get; } = [];

    /// <summary>
    /// Arguments are the formatted token and the insertion index that was captured when the popup
    /// opened.
    /// </summary>
    public event Action<string, int>? PromptParameterInsertionRequested;

    public bool WasSaved { get; private set; }
    public PromptPresetResponse? LastSavedPreset { get; private set; }

    public bool HasThumbnail => !string.IsNullOrWhiteSpace(ThumbnailPreviewSource);

    /// <summary>
    /// Captured by `OpenPromptParameterPopup`, so later caret moves in the view do not change where
    /// the confirmed token goes.
    /// </summary>
    private int _promptParameterInsertionIndex;

    public string PromptParameterTitle => PromptParameterPopupMode switch
    {
        PromptParameterType.ItemList      => "Add item list",
        PromptParameterType.NumberList    => "Add number list",
        PromptParameterType.Ral           => "Add RAL picker",
        PromptParameterType.IconsItemList => "Add Icons Item List",
        PromptParameterType.IconsCheckList => "Add Icons Check List",
        PromptParameterType.Slider        => "Add slider",
        _                                 => "Add option"
    };

    public bool IsPromptItemListVisible => PromptParameterPopupMode == PromptParameterType.ItemList;
    public bool IsPromptNumberListVisible => PromptParameterPopupMode == PromptParameterType.NumberList;
    public bool IsPromptIconsItemListVisible =>
        PromptParameterPopupMode is PromptParameterType.IconsItemList or PromptParameterType.IconsCheckList;

    public string PromptIconsListDescription => PromptParameterPopupMode == PromptParameterType.IconsCheckList
        ? "Choose multiple items by image. Selected prompts will be joined with commas. The first item is selected by default."
        : "Choose by image. The selected item's prompt will be inserted.";

    public bool IsPromptSliderVisible => PromptParameterPopupMode == PromptParameterType.Slider;

    [RelayCommand]
    private void OpenPromptSlider(int insertionIndex)
    {
        OpenPromptParameterPopup(PromptParameterType.Slider, insertionIndex);
    }

    [RelayCommand]
    private void OpenPromptIconsItemList(int insertionIndex)
    {
        OpenPromptParameterPopup(PromptParameterType.IconsItemList, insertionIndex);
    }

    [RelayCommand]
    private void OpenPromptIconsCheckList(int insertionIndex)
    {
        OpenPromptParameterPopup(PromptParameterType.IconsCheckList, insertionIndex);
    }

    [RelayCommand]
    private void AddPromptIconListItem()
    {
        PromptIconListItems.Add(new PromptIconListItemViewModel());
    }

    /// <summary>
    /// Keeps at least one row in the list: removing the last item immediately adds a fresh empty
    /// one.
    /// </summary>
    [RelayCommand]
    private void RemovePromptIconListItem(PromptIconListItemViewModel item)
    {
        PromptIconListItems.Remove(item);

        if (PromptIconListItems.Count == 0)
        {
            AddPromptIconListItem();
        }
    }

    [RelayCommand]
    private void OpenPromptOption(int insertionIndex)
    {
        OpenPromptParameterPopup(PromptParameterType.Option, insertionIndex);
    }

    [RelayCommand]
    private void OpenPromptItemList(int insertionIndex)
    {
        OpenPromptParameterPopup(PromptParameterType.ItemList, insertionIndex);
    }

    [RelayCommand]
    private void OpenPromptNumberList(int insertionIndex)
    {
        OpenPromptParameterPopup(PromptParameterType.NumberList, insertionIndex);
    }

    [RelayCommand]
    private void InsertRalPromptParameter(int insertionIndex)
    {
        OpenPromptParameterPopup(PromptParameterType.Ral, insertionIndex);
    }

    [RelayCommand]
    private void CancelPromptParameter()
    {
        IsPromptParameterPopupVisible = false;
    }

    /// <summary>
    /// A null or blank result leaves the popup open. An error text is shown only when the builder
    /// set `PromptParameterError`; item-list and number-list failures set none.
    /// </summary>
    [RelayCommand]
    private void ConfirmPromptParameter()
    {
        var parameter = BuildPromptParameter();

        if (string.IsNullOrWhiteSpace(parameter))
        {
            return;
        }

        PromptParameterInsertionRequested?.Invoke(parameter, _promptParameterInsertionIndex);
        IsPromptParameterPopupVisible = false;
    }

    /// <summary>
    /// Every field is reset on each open, so values typed for a previous parameter or mode never
    /// leak into the next one.
    /// </summary>
    private void OpenPromptParameterPopup(PromptParameterType mode, int insertionIndex)
    {
        _promptParameterInsertionIndex = insertionIndex;

        PromptParameterPopupMode = mode;
        PromptParameterKey = string.Empty;
        PromptNumberFrom = string.Empty;
        PromptNumberTo = string.Empty;
        PromptSliderMinimum = "0";
        PromptSliderMaximum = "100";
        PromptSliderStep = "1";
        PromptSliderDefaultValue = "50";
        PromptParameterError = null;
        PromptIconListItems.Clear();
        AddPromptIconListItem();

        ResetPromptParameterListItems();
        IsPromptParameterPopupVisible = true;
    }

    /// <summary>
    /// The key is trimmed before validation, so "  size " becomes "size". A key containing `[` or
    /// `]` is rejected before any mode-specific building happens.
    /// </summary>
    private string? BuildPromptParameter()
    {
        PromptParameterError = null;
        var key = PromptParameterKey?.Trim();

        if (string.IsNullOrWhiteSpace(key))
        {
            PromptParameterError = "Enter a key for this parameter.";
            return null;
        }

        if (key.Contains('[') || key.Contains(']'))
        {
            PromptParameterError = "The key cannot contain square brackets.";
            return null;
        }

        return PromptParameterPopupMode switch
        {
            PromptParameterType.ItemList      => BuildItemListParameter(key),
            PromptParameterType.NumberList    => BuildNumberListParameter(key),
            PromptParameterType.Ral           => PromptParameterFormatter.Ral(key),
            PromptParameterType.IconsItemList => BuildIconsItemListParameter(key),
            PromptParameterType.IconsCheckList => BuildIconsItemListParameter(key),
            PromptParameterType.Slider        => BuildSliderParameter(key),
            _                                 => PromptParameterFormatter.Option(key)
        };
    }

    /// <summary>
    /// All four numbers must parse before the range rules in `PromptSliderDefinition.IsValid` are
    /// checked, so a parse error and a range error show different messages.
    /// </summary>
    private string? BuildSliderParameter(string key)
    {
        if (!TryParseSliderNumber(PromptSliderMinimum, out var minimum) ||
            !TryParseSliderNumber(PromptSliderMaximum, out var maximum) ||
            !TryParseSliderNumber(PromptSliderStep, out var step) ||
            !TryParseSliderNumber(PromptSliderDefaultValue, out var defaultValue))
        {
            PromptParameterError = "Enter valid numbers for minimum, maximum, step and default value.";
            return null;
        }

        var definition = new PromptSliderDefinition(minimum, maximum, step, defaultValue);

        if (!definition.IsValid)
        {
            PromptParameterError =
                "Minimum must be less than maximum. Step must be positive and no larger than the range. Default value must be within the range.";
            return null;
        }

        return PromptParameterFormatter.Slider(key, definition);
    }

    /// <summary>
    /// Tries the current culture first, then the invariant one. Under a culture whose decimal
    /// separator is a comma, "0,5" parses to 0.5 on the first try, while "0.5" fails there and
    /// parses as 0.5 on the invariant fallback. `IsFinite` then rejects NaN and infinity even when
    /// the text parsed.
    /// </summary>
    private static bool TryParseSliderNumber(string? text, out double value)
    {
        return (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
                double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) &&
               double.IsFinite(value);
    }

    /// <summary>
    /// Rows that are entirely empty are ignored, but any partly filled row fails validation for the
    /// whole list. The same builder serves both icon modes and picks the formatter from the current
    /// popup mode.
    /// </summary>
    private string? BuildIconsItemListParameter(string key)
    {
        var items = PromptIconListItems.Where(item => !item.IsEmpty).ToList();

        if (items.Count == 0 || items.Any(item => !item.IsComplete))
        {
            PromptParameterError = "Add at least one item. Each item needs a prompt and name.";
            return null;
        }

        var icons = items.Select(item => item.ToItem()).ToList();

        return PromptParameterPopupMode == PromptParameterType.IconsCheckList
            ? PromptParameterFormatter.IconsCheckList(key, icons)
            : PromptParameterFormatter.IconsItemList(key, icons);
    }

    /// <summary>
    /// Values are trimmed, blanks are dropped and duplicates are removed case-insensitively,
    /// keeping the first spelling. For example, "Red", " red ", "" and "Blue" become ["Red",
    /// "Blue"].
    /// </summary>
    private string? BuildItemListParameter(string key)
    {
        var items = PromptParameterListItems
            .Select(item => item.Value?.Trim() ?? string.Empty)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return items.Count == 0
            ? null
            : PromptParameterFormatter.ItemList(key, items);
    }

    /// <summary>
    /// Both bounds are parsed as integers with the current culture and passed to the formatter in
    /// the order entered; this method does not check that `from` is not greater than `to`.
    /// </summary>
    private string? BuildNumberListParameter(string key)
    {
        if (!int.TryParse(PromptNumberFrom?.Trim(), out var from) ||
            !int.TryParse(PromptNumberTo?.Trim(), out var to))
        {
            return null;
        }

        return PromptParameterFormatter.NumberList(key, from, to);
    }

    private void ResetPromptParameterListItems()
    {
        PromptParameterListItems.Clear();
        AddPromptParameterListItem();
    }

    /// <summary>
    /// Each row receives `EnsureTrailingEmptyPromptParameterListItem` as its callback, which is how
    /// the list grows as the user types.
    /// </summary>
    private void AddPromptParameterListItem()
    {
        PromptParameterListItems.Add(new PromptParameterListItemViewModel(EnsureTrailingEmptyPromptParameterListItem));
    }

    /// <summary>
    /// Appends a blank row whenever the last row has a value, so the list always ends with an empty
    /// row ready for input.
    /// </summary>
    private void EnsureTrailingEmptyPromptParameterListItem()
    {
        if (PromptParameterListItems.Count == 0 ||
            !string.IsNullOrWhiteSpace(PromptParameterListItems[^1].Value))
        {
            AddPromptParameterListItem();
        }
    }

    /// <summary>
    /// Puts the dialog into edit mode. Any local thumbnail choice and the previous save outcome are
    /// cleared, so only the server URL is shown until the user picks a new file.
    /// </summary>
    public void LoadForEdit(PromptPresetResponse preset)
    {
        EditingId = preset.Id;
        Title = preset.Name;
        Prompt = preset.Content;
        Description = preset.Description;

        ThumbnailPath = null;
        RemoveThumbnail = false;

        ThumbnailPreviewSource = preset.ThumbnailUrl;
        ThumbnailImage = null;

        WasSaved = false;
        LastSavedPreset = null;
    }

    [RelayCommand(CanExecute = nameof(CanClose))]
    private void Close(System.Windows.Window window)
    {
        window.Close();
    }
    
    [RelayCommand]
    private void LoadThumbnail()
    {
        // Multiselect is off, so `FileName` holds the single chosen path.
        var ofd = new OpenFileDialog
        {
            Title = "Select thumbnail",
            Filter = "Images (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp",
            Multiselect = false,
            CheckFileExists = true
        };

        var result = ofd.ShowDialog();

        if (result != true)
        {
            return;
        }

        var filePath = ofd.FileName;

        if (!File.Exists(filePath))
        {
            return;
        }

        ThumbnailPath = filePath;
        ThumbnailPreviewSource = filePath;

        // A preview that fails to decode only blanks `ThumbnailImage`; the path is kept, so `Save`
        // will still try to process that file.
        try
        {
            ThumbnailImage = ImageProcessing.FilePathToBitmapImage(filePath);
        }
        catch
        {
            ThumbnailImage = null;
        }

        // Picking a new file cancels any earlier request to remove the server thumbnail.
        RemoveThumbnail = false;
    }

    [RelayCommand]
    private void ClearThumbnail()
    {
        ThumbnailPath = null;
        ThumbnailPreviewSource = null;
        ThumbnailImage = null;

        if (EditingId is not null)
        {
            RemoveThumbnail = true;
        }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save(System.Windows.Window window)
    {
        // Decides in `finally` whether `IsSaving` is reset: it stays true only once the window has
        // been asked to close.
        var shouldClose = false;
		
        try
        {
            IsSaving = true;

            // 1) Odtiahni sa od mouse-up eventu (MVVM)
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);

            // Reset state before request
            WasSaved = false;
            LastSavedPreset = null;

            // Ak je v ThumbnailPath cesta, ale súbor už neexistuje, vynuluj ju, aby sa nenačítal neexistujúci súbor
            if (!string.IsNullOrWhiteSpace(ThumbnailPath) && !File.Exists(ThumbnailPath))
            {
                ThumbnailPath = null;
            }

            if (EditingId is null)
            {
                // `Title!` and `Prompt!` rely on `CanSave`, which allows the command only when
                // both are non-blank. A blank description is sent as null rather than as an empty
                // string.
                var request = new AddUserPromptPresetRequest
                {
                    Name = Title!.Trim(),
                    Content = Prompt!.Trim(),
                    Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
                };

                if (!string.IsNullOrWhiteSpace(ThumbnailPath))
                {
					// 2 + 3) Bezpečný thumbnail spracuj v bgtread
					request.ThumbnailBytes = await BuildSafeThumbnailJpgBytesAsync(ThumbnailPath, maxSizePx: 1024, jpegQuality: 85);
                }

                // On failure the method returns early; `shouldClose` is still false, so `finally`
                // re-enables the commands and the user can retry.
                var result = await _serverHttpClient.CreateMyPromptPreset(request);

                if (!result.Succeeded)
                {
                    _snackbar?.Error("Preset", "Cannot save preset.");
                    return;
                }
				
				WasSaved = true;
                LastSavedPreset = result.Value;
                shouldClose = true;
						
				// Nechaj pár ms na dobehnutie dokončovacích interakcií vo WPF (MVVM)
				await Task.Delay(200);
                window.Close();

                // In add mode the pulse is requested after the window closes and uses the id
                // returned by the server, since the new preset had none before.
                _uiPulseService.PulseWhenAvailable(result.Value.Id);
            }
            else
            {
                var request = new UpdateUserPromptPresetRequest
                {
                    Id = EditingId.Value,
                    Name = Title!.Trim(),
                    Content = Prompt!.Trim(),
                    Description = string.IsNullOrWhiteSpace(Description) ? null : Description.Trim(),
                    RemoveThumbnail = RemoveThumbnail,
                };

                if (!string.IsNullOrWhiteSpace(ThumbnailPath))
                {
					request.ThumbnailBytes = await BuildSafeThumbnailJpgBytesAsync(ThumbnailPath, maxSizePx: 1024, jpegQuality: 85);
                    request.RemoveThumbnail = false; // keď je nový thumbnail, remove až ak by ho prepísali (to mimo edit flow neriešime)
                }

                var result = await _serverHttpClient.UpdateMyPromptPreset(request);

                if (!result.Succeeded)
                {
                    _snackbar?.Error("Preset", "Cannot update preset.");
                    return;
                }
				
                WasSaved = true;
                LastSavedPreset = result.Value;
				// In edit mode the existing id is pulsed before the window closes.
				_uiPulseService.Pulse(request.Id);

                shouldClose = true;
				window.Close();
            }
        }
        catch (Exception ex) when (ex is not TaskCanceledException)
        {
            _snackbar?.Error("Preset", ex.Message);
        }
        finally
        {
            if (!shouldClose)
            {
                IsSaving = false;
            }
        }
    }

    /// <summary>
    /// `Prompt` is checked against `PromptMaxLength` here, so a 20,001-character prompt disables
    /// `Save`.
    /// </summary>
    private bool CanSave()
    {
        if (IsSaving)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(Title))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(Prompt))
        {
            return false;
        }

        if (Prompt!.Length > PromptMaxLength)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Prevents closing the dialog through the command while a save request is in flight.
    /// </summary>
    private bool CanClose()
    {
        return !IsSaving;
    }

    /// <summary>
    /// Runs the whole conversion on a thread-pool thread, so reading the file and re-encoding it do
    /// not block the UI thread. It returns null rather than throwing when the input or the produced
    /// temp file is missing.
    /// </summary>
    private static Task<byte[]?> BuildSafeThumbnailJpgBytesAsync(
        string inputPath,
        int maxSizePx,
        int jpegQuality,
        CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            // Cancellation is checked before any file work starts and again before the bytes are
            // read; `Save` passes no token, so it never cancels.
            ct.ThrowIfCancellationRequested();

            if (string.IsNullOrWhiteSpace(inputPath) || !File.Exists(inputPath))
            {
                return null;
            }

            // 1) vytvorí JPG temp (bez alpha blending)
            var tempUri = ImageProcessing.CreateThumbnailToTempImageSharp(
                inputPath,
                maxSizePx,
                maxSizePx,
                blurRadius: 0,
                jpegQuality: Math.Clamp(jpegQuality, 1, 100));

            if (string.IsNullOrWhiteSpace(tempUri))
            {
                return null;
            }

            // 2) tra af cestu zo Uri a načita bytes
            var tempPath = new Uri(tempUri, UriKind.Absolute).LocalPath;

            if (string.IsNullOrWhiteSpace(tempPath) || !File.Exists(tempPath))
            {
                return null;
            }

            ct.ThrowIfCancellationRequested();

            return File.ReadAllBytes(tempPath);
        }, ct);
    }
}
