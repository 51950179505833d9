using NorbeTo.Core.Payments.Models;

namespace NorbeTo.Core.Payments.Subscriptions;

public class SubscriptionPlanDto
{
    public Guid PlanId { get; init; }
    public string PlanName { get; init; } = string.Empty;

    /// <summary>
    /// Whether the plan offers a trial; the customer's own eligibility is checked apart.
    /// </summary>
    public bool ShowTrial { get; init; }
    public int TrialCredits { get; init; }
    public IReadOnlyList<OfferedEngineDto> TrialEngines { get; init; } = [];
    public SubscriptionPlanPriceDto Monthly { get; init; } = new();
    public SubscriptionPlanPriceDto Yearly { get; init; } = new();
}

public class SubscriptionPlanPriceDto
{
    public double Price { get; init; }
    public IReadOnlyList<string> Features { get; init; } = [];
}
