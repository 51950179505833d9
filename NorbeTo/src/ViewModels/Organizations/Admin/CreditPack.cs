/*
 * Describes one purchasable credit bundle for display, exposing ready-made formatted strings for
 * the credit count, the dollar price and an optional savings label, alongside the bundle key that
 * identifies it.
 */
using NorbeTo.Core.Payments;

namespace NorbeTo.ViewModels.Organizations.Admin;

public class CreditPack
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required int Credits { get; init; }
    public required decimal Price { get; init; }
    public int? SavingsPercent { get; init; }
    public required CreditsBundle BundleKey { get; init; }
    
    public int RowIndex { get; init; }
    
    public string CreditsFormatted => Credits.ToString("N0");
    public string PriceFormatted => $"${Price:N2}";
    public string? SavingsText => SavingsPercent.HasValue ? $"Save {SavingsPercent}%" : null;
    public bool HasSavings => SavingsPercent is > 0;
}
