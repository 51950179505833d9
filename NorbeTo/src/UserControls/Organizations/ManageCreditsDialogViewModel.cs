/*
 * Holds the credit adjustment dialog's state: the typed amount, add or remove mode, the user's
 * balance and the organization's pool. Derived values are computed on read. Each source field's
 * attributes raise change notifications for the values that depend on it, so bindings refresh. The
 * dialog calls ClearState on open and runs OnConfirm on the primary button, and SetError surfaces
 * a failure as an error notification.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.UserControls.Organizations;

public partial class ManageCreditsDialogViewModel : ObservableObject
{
    [ObservableProperty]
    private string _userEmail = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewBalance))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyPropertyChangedFor(nameof(ValidationError))]
    private decimal _currentBalance;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyPropertyChangedFor(nameof(ValidationError))]
    private decimal _organizationCredits;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewBalance))]
    [NotifyPropertyChangedFor(nameof(AdjustmentFormatted))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyPropertyChangedFor(nameof(ValidationError))]
    private bool _isAddMode = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewBalance))]
    [NotifyPropertyChangedFor(nameof(AdjustmentFormatted))]
    [NotifyPropertyChangedFor(nameof(CanConfirm))]
    [NotifyPropertyChangedFor(nameof(ValidationError))]
    private string _amountText = string.Empty;

    [ObservableProperty]
    private SnackNotification? _notification;

    public Func<ManageCreditsDialogViewModel, Task<bool>>? OnConfirm { get; set; }

    /// <summary>
    /// Empty or unparsable text counts as 0, which keeps the dialog unconfirmable instead of
    /// throwing.
    /// </summary>
    public decimal Amount => decimal.TryParse(AmountText, out var result) ? result : 0;

    /// <summary>
    /// E.g. a balance of 500 with an amount of 200 gives 300 in remove mode and 700 in add mode.
    /// </summary>
    public decimal NewBalance => IsAddMode ? CurrentBalance + Amount : CurrentBalance - Amount;

    public string AdjustmentFormatted => IsAddMode ? $"+{Amount:N0} cr" : $"-{Amount:N0} cr";

    public string? ValidationError
    {
        get
        {
            // A zero amount yields no message, so an empty box shows no error; CanConfirm still
            // rejects it through its own Amount check.
            if (Amount <= 0)
                return null;

            if (!IsAddMode && Amount > CurrentBalance)
                return $"Cannot remove more credits than user has ({CurrentBalance:N0} available)";

            // Adding draws from the organization's pool: with 1,000 organization credits, adding
            // 1,500 fails here while adding 1,000 passes.
            if (IsAddMode && Amount > OrganizationCredits)
                return $"Cannot add more credits than organization has ({OrganizationCredits:N0} available)";

            return null;
        }
    }

    public bool CanConfirm => Amount > 0 && ValidationError == null;

    public void ClearState()
    {
        AmountText = string.Empty;
        // Balances, organization credits and the email are kept; only the entry, the mode and the
        // notification are reset.
        IsAddMode = true;

        Notification = null;
    }

    public void SetError(string message)
    {
        Notification = SnackNotification.Error(message, "Oops");
    }
}
