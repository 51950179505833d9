using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Payments;
using NorbeTo.Extensions;
using NorbeTo.ViewModels.Organizations.Admin;

namespace NorbeTo.UserControls.Organizations;

/// <summary>
/// The credit packs an organization admin can buy; choosing one closes the dialog through
/// OnPackSelected.
/// </summary>
public partial class PurchaseCreditsDialogViewModel : ObservableObject
{
    private readonly IPaymentService? _paymentService;

    [ObservableProperty]
    private ObservableCollection<CreditPack> _packs = new();

    [ObservableProperty]
    private bool _isLoading;

    public PurchaseCreditsDialogViewModel(IPaymentService? paymentService)
    {
        _paymentService = paymentService;
    }

    public CreditPack SelectedPack { get; private set; } = null!;

    public Action? OnPackSelected { get; set; }

    /// <summary>
    /// Lists every pack; the savings of a pack are measured against the dearest price per credit.
    /// </summary>
    public async Task Load()
    {
        if (_paymentService == null)
            return;

        IsLoading = true;
        try
        {
            var result = await _paymentService.GetCreditPacks(hideLargePacks: false);
            if (!result.Succeeded)
            {
                result.SendErrorNotificationMessage();
                return;
            }

            var packs = result.Value.Where(p => p.Credits > 0).ToList();
            var highestUnitPrice = packs.Count > 0 ? packs.Max(p => p.Price / p.Credits) : 0;
            Packs = new ObservableCollection<CreditPack>(packs.Select((p, i) =>
            {
                var savings = highestUnitPrice > 0 ? (int)Math.Round((1 - p.Price / p.Credits / highestUnitPrice) * 100) : 0;
                return new CreditPack
                {
                    Id = p.Bundle.ToString(),
                    Name = p.Name,
                    Credits = p.Credits,
                    Price = p.Price,
                    SavingsPercent = savings > 0 ? savings : null,
                    BundleKey = p.Bundle,
                    RowIndex = i
                };
            }));
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void SelectPack(CreditPack pack)
    {
        SelectedPack = pack;
        OnPackSelected?.Invoke();
    }
}
