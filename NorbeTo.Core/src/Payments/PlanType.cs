/*
 * Two plan types, each with its display label in Description.
 */
using System.ComponentModel;

namespace NorbeTo.Core.Payments;

public enum PlanType
{
    [Description("Pay as you go")]
    PayAsYouGo,
    [Description("Subscription")]
    Subscription
}
