/*
 * Numbered from 1, so the default value 0 matches no named member.
 */
namespace NorbeTo.Domain.Organizations;

public enum CreditTransactionType
{
    TopUp = 1,
    Allocate = 2,
    Deduct = 3,
    Recovery = 4
}
