namespace NorbeTo.Core.Payments.CreditPacks;

/// <summary>
/// A credit pack on sale; Bundle is what a checkout for it sends.
/// </summary>
public class CreditPackDto
{
    public CreditsBundle Bundle { get; init; }
    public string Name { get; init; } = string.Empty;
    public int Credits { get; init; }
    public decimal Price { get; init; }
}
