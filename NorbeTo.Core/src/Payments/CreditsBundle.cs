/*
 * Purchasable credit bundle sizes, declared from Small up to Enterprise.
 */
namespace NorbeTo.Core.Payments;

public enum CreditsBundle
{
    Small,
    Medium,
    Large,
    ExtraLarge,
    Pro,
    Business,
    Enterprise
}
