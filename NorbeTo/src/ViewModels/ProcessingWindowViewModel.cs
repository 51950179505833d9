/*
 * Holds the bindable state of a processing window: subtitle, details, percentage and cancel
 * availability. The state is seeded from ProcessingWindowOptions and later updated through Report
 * or SetPercentage. It starts indeterminate with empty texts until a finite percentage arrives.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorbeTo.Core.Services;
using NorbeTo.Services;

namespace NorbeTo.ViewModels;

public partial class ProcessingWindowViewModel : ObservableObject
{
    public ProcessingWindowViewModel(ProcessingWindowOptions options)
    {
        // Backing fields are assigned directly, so construction raises no change notifications.
        Options = options;
        _subtitle = options.Subtitle;
        _detailsText = "";
        _percentageText = "";
        _isIndeterminate = true;
        _canCancel = options.CanCancel;
    }

    public ProcessingWindowOptions Options { get; }

    [ObservableProperty]
    private string _subtitle;

    [ObservableProperty]
    private string _detailsText;

    [ObservableProperty]
    private string _percentageText;

    [ObservableProperty]
    private bool _isIndeterminate;

    [ObservableProperty]
    private double _percentage;

    [ObservableProperty]
    private bool _canCancel;

    public void Report(ProcessingProgress progress)
    {
        if (progress.Message is not null)
        {
            Subtitle = progress.Message;
        }

        SetPercentage(progress.Percentage);
        // A null Details value clears the text, whereas a null Message keeps the previous
        // subtitle.
        DetailsText = progress.Details ?? "";
    }

    public void SetPercentage(double? percentage)
    {
        // A null, NaN or infinite value switches the bar to indeterminate, sets Percentage to 0
        // and leaves the text empty.
        IsIndeterminate = percentage is null || double.IsNaN(percentage.Value) || double.IsInfinity(percentage.Value);
        // Finite values are clamped into 0–100 before formatting: 42.6 shows "43%", 130 shows
        // "100%" and −5 shows "0%".
        Percentage = IsIndeterminate ? 0 : Math.Clamp(percentage!.Value, 0, 100);
        PercentageText = IsIndeterminate ? "" : $"{Percentage:0}%";
    }
}
