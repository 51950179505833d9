/*
 * Class carrying one decimal credit balance, set only at initialization.
 */
namespace NorbeTo.Domain.Payments.Credits;

public class CreditsBalanceUpdatedNotification
{
    public decimal Credits { get; init; }
}
