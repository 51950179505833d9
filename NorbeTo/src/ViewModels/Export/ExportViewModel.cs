/*
 * Collects export options and image URLs and passes them to the PDF generation service. LoadImages
 * fills the list; the Save and Cancel commands receive the window to close. IsSaving disables both
 * commands while generation runs.
 */
using System.Collections.ObjectModel;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using NorbeTo.Services.Pdf;

namespace NorbeTo.ViewModels.Export;

public partial class ExportViewModel : ObservableObject
{
    private readonly IPdfGenerationService _pdfGenerationService;

    /// <summary>
    /// Title and GenerateTitlePage both re-evaluate CanSave, because the title rule depends on
    /// each.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string _title;

    [ObservableProperty]
    private string _subtitle;

    [ObservableProperty]
    private string _author;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _generateTitlePage;

    [ObservableProperty]
    private bool _addWatermark;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isSaving;

    public ObservableCollection<string> ImageUrls { get; } = new();

    public ExportViewModel(IPdfGenerationService pdfGenerationService)
    {
        _pdfGenerationService = pdfGenerationService;
    }

    /// <summary>
    /// The list is cleared before the null check, so null input leaves it empty; blank entries are
    /// skipped.
    /// </summary>
    public void LoadImages(IEnumerable<string> urls)
    {
        ImageUrls.Clear();

        if (urls is null)
        {
            return;
        }

        foreach (string url in urls)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                ImageUrls.Add(url);
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel(Window window)
    {
        window.Close();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task Save(Window window)
    {
        try
        {
            IsSaving = true;

            TitlePageModel? titlePage = new(Title, Subtitle, Author);
            // The service gets a title page only when GenerateTitlePage is on, otherwise null.
            if (!GenerateTitlePage)
            {
                titlePage = null;
            }

            // Generation runs on a worker thread; the window closes only if the service returns
            // true.
            bool saved = await Task.Run(() =>
            {
                return _pdfGenerationService.GeneratePdf(ImageUrls.ToList(), AddWatermark, titlePage);
            });

            if (saved)
            {
                window.Close();
            }
        }
        finally
        {
            // Resetting here re-enables the commands even when generation throws.
            IsSaving = false;
        }
    }

    public bool CanSave()
    {
        if (IsSaving)
        {
            return false;
        }

        // With the title page on, a Title of "  " gives false; with it off, any Title gives true.
        return !GenerateTitlePage || !string.IsNullOrWhiteSpace(Title);
    }

    public bool CanCancel()
    {
        if (IsSaving)
        {
            return false;
        }

        return true;
    }
}
