/*
 * Checkout kinds plus a web view session contract: load the session URL, go back, and clean up.
 */
using System.Threading.Tasks;

namespace NorbeTo.ViewModels.Account.Payments;

internal enum CheckoutType
{
    Subscription,
    Credits,
    OrganizationCredits
}

public interface IWebViewSessionViewModel
{
    string Url { get; }

    Task LoadSessionUrlAsync();

    void NavigateBack();

    void Cleanup();
}
