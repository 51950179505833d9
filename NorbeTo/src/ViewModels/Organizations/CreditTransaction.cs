/*
 * Holds one organization credit transaction for display, built by FromResponse, which copies each
 * response field one to one. The computed properties derive the type label, amount text, color,
 * icon, date text and detail line from TransactionType and the stored values. The two email
 * properties are settable after construction; everything else is init-only.
 */
using NorbeTo.Core.Organizations.Models;
using NorbeTo.Domain.Organizations;


namespace NorbeTo.ViewModels.Organizations;


public class CreditTransaction
{
    public required CreditTransactionType TransactionType { get; init; }
    public required decimal Amount { get; init; }

    public required string PerformedByUserId { get; init; }
    public string? PerformedByUserEmail { get; set; }

    public string? RecipientUserId { get; init; }
    public string? RecipientUserEmail { get; set; }

    public required DateTime CreatedAt { get; init; }

    /// <summary>
    /// Unlike the other switches, an unlisted enum value throws here instead of falling back to a
    /// default.
    /// </summary>
    public string TypeDisplay
        => TransactionType switch
        {
            CreditTransactionType.TopUp => "Credits Top-Up",
            CreditTransactionType.Allocate => "Credits Allocation",
            CreditTransactionType.Deduct => "Credits Deduction",
            CreditTransactionType.Recovery => "Credits Recovery",
            _ => throw new NotImplementedException(),
        };

    /// <summary>
    /// Only top-ups get a plus sign and thousands separators with no decimals, e.g. 1500 gives
    /// "+1,500" under an English culture; other types print the raw decimal with its scale, so
    /// 250.50 stays "250.50".
    /// </summary>
    public string AmountFormatted
        => TransactionType is CreditTransactionType.TopUp
        ? $"+{Amount:N0}"
        : $"{Amount}";

    /// <summary>
    /// Top-ups and allocations share one color, deductions get another, and recovery falls to the
    /// default along with any other value.
    /// </summary>
    public string AmountColor
        => TransactionType switch
        {
            CreditTransactionType.TopUp or CreditTransactionType.Allocate => "#10B981",
            CreditTransactionType.Deduct => "#EF4444",
            _ => "#ffffff"
        };

    /// <summary>
    /// Allocate and Deduct share one icon; unlisted types get the default document icon.
    /// </summary>
    public string TypeIcon
        => TransactionType switch
        {
            CreditTransactionType.TopUp => "AddCircle32",
            CreditTransactionType.Allocate => "ArrowMove20",
            CreditTransactionType.Deduct => "ArrowMove20",
            CreditTransactionType.Recovery => "ArrowSyncCircle20",
            _ => "Document24"
        };

    public string DateFormatted
        => CreatedAt.ToString("MMM d, yyyy");

    /// <summary>
    /// A null recipient email concatenates as empty, giving just "Recipient: ".
    /// </summary>
    public string Details
        => TransactionType switch
        {
            CreditTransactionType.Allocate or CreditTransactionType.Deduct => "Recipient: " + RecipientUserEmail,
            CreditTransactionType.TopUp => "Credits purchased by the owner",
            CreditTransactionType.Recovery => "Credits recovered from deactivated user",
            _ => "-"
        };


    public static CreditTransaction FromResponse(OrganizationCreditTransactionResponse response)
    {
        return new CreditTransaction()
        {
            TransactionType = response.TransactionType,
            Amount = response.Amount,
            CreatedAt = response.CreatedAt,
            PerformedByUserId = response.PerformedByUserId,
            PerformedByUserEmail = response.PerformedByUserEmail,
            RecipientUserEmail = response.RecipientUserEmail,
            RecipientUserId = response.RecipientUserId
        };
    }

}
