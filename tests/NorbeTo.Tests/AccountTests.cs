/*
 * Checks the account area's view models: organization routing, password change, the credits
 * checkout and the credits-management dialog. Each test builds its own provider with Services over
 * a FakeServer whose handler picks the reply from the request path. The first three tests let a
 * view model call the fake, then check what the fake recorded (method and path, body,
 * Authorization header) against the view model's resulting state. The dialog test needs no server
 * and only sets properties.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Payments;
using NorbeTo.ViewModels.Account;
using NorbeTo.ViewModels.Account.Payments;
using Wpf.Ui.Appearance;
using NorbeTo.UserControls.Organizations;
using NorbeTo.ViewModels.Organizations;
using Wpf.Ui;
using Xunit;
using static NorbeTo.Tests.TestServices;

namespace NorbeTo.Tests;

/// <summary>
/// The account area's view models over Core's services as the app registers them, with a test
/// handler in place of the server.
/// </summary>
public class AccountTests
{
    /// <summary>
    /// Always answers Dark, so the checkout test can expect "appTheme":"Dark" in the request body
    /// whatever theme the machine uses.
    /// </summary>
    private sealed class DarkTheme : IThemeService
    {
        public ApplicationTheme GetTheme() => ApplicationTheme.Dark;
    }

    /// <summary>
    /// Adds the WPF-UI services and the view models these tests resolve on top of CoreServices'
    /// registrations for the given server. The view models are transient, so each
    /// GetRequiredService call returns a new one. The snackbar, navigation, theme and dialog
    /// services are singletons within the provider.
    /// </summary>
    private static ServiceProvider Services(FakeServer server) => CoreServices(server, services =>
    {
        services.AddSingleton<ISnackbarService, SnackbarService>();
        services.AddTransient<SecurityViewModel>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IThemeService, DarkTheme>();
        services.AddTransient<CheckoutSessionViewModel>();
        services.AddSingleton<IContentDialogService, ContentDialogService>();
        services.AddTransient<NoOrganizationViewModel>();
        services.AddTransient<OrganizationRoutingViewModel>();
    });

    [Fact]
    public async Task OrganizationRouting_WithoutMembership_ShowsNoOrganizationWithThePendingInvitations()
    {
        var invitation = Guid.NewGuid();
        // Routing is by path alone: no memberships and one pending invitation. Any other path gets
        // 404.
        var server = new FakeServer((request, _) => request.RequestUri!.AbsolutePath switch
        {
            "/api/organization/member" => Json(Array.Empty<object>()),
            "/api/organization/invite" => Json(new[] { new { id = invitation, organizationId = Guid.NewGuid() } }),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        using var provider = Services(server);
        var routing = provider.GetRequiredService<OrganizationRoutingViewModel>();

        await routing.Load();

        // With no membership, CurrentState must be the NoOrganizationViewModel holding exactly the
        // one invitation served above, and loading must have ended.
        var state = Assert.IsType<NoOrganizationViewModel>(routing.CurrentState);
        Assert.Equal(invitation, Assert.Single(state.PendingInvitations).Id);
        Assert.False(routing.IsLoading);
    }

    [Fact]
    public async Task ChangePassword_RefusesAWeakOrUnconfirmedPasswordLocally_AndShowsTheServersRefusal()
    {
        // Every request gets a 400 with this error body, so PasswordChangeError can only show the
        // message if a ChangePassword call reached the server.
        var server = new FakeServer((_, _) => Json(new { error = "The current password is wrong" }, HttpStatusCode.BadRequest));
        using var provider = Services(server);
        var token = SignIn(provider);
        var security = provider.GetRequiredService<SecurityViewModel>();
        security.CurrentPassword = "Old-Pass1";

        // First try: the two fields match, but "weakpass" is weak. Second try: the new password is
        // strong but no longer matches the confirmation. Both must be refused locally, which the
        // empty Requests list below shows.
        security.NewPassword = security.PasswordConfirm = "weakpass";
        await security.ChangePassword();
        security.NewPassword = "Strong-Pass1";
        await security.ChangePassword();
        Assert.True(security.HasErrors);
        Assert.Empty(server.Requests);

        security.PasswordConfirm = "Strong-Pass1";
        await security.ChangePassword();
        // Only now do the passwords match and pass the strength check, so exactly one POST goes
        // out with the signed-in token, and the server's error text becomes PasswordChangeError.
        Assert.Equal(["POST /api/account/change-password"], server.Paths);
        Assert.Equal($"Bearer {token}", server.Requests[0].Request.Headers.Authorization?.ToString());
        Assert.Equal("The current password is wrong", security.PasswordChangeError);
    }

    [Fact]
    public async Task CreditsCheckout_AsksForASessionForThePackAndTheme_AndOpensItsUrl()
    {
        var server = new FakeServer((_, _) => Json(new { checkoutUrl = "https://pay.test/session/1" }));
        using var provider = Services(server);
        var checkout = provider.GetRequiredService<CheckoutSessionViewModel>();
        // Picks the Large pack; LoadSessionUrlAsync then posts it with the theme from
        // IThemeService (Dark here) and stores the returned checkoutUrl in Url.
        checkout.ForCreditPurchase(CreditsBundle.Large);

        await checkout.LoadSessionUrlAsync();

        Assert.Equal(["POST /api/payment/checkout-session/credits"], server.Paths);
        // The pack and the theme travel as enum names in the JSON body, not as numbers.
        Assert.Contains("\"creditsBundle\":\"Large\"", server.Requests[0].Body);
        Assert.Contains("\"appTheme\":\"Dark\"", server.Requests[0].Body);
        Assert.Equal("https://pay.test/session/1", checkout.Url);
    }

    [Fact]
    public void ManageCredits_AddingDrawsOnTheOrganizationPool_RemovingOnTheMembersBalance()
    {
        // Add mode is the starting mode here, since IsAddMode is only set to false further down.
        // It draws on the organization's 100, so 120 is refused and the error quotes that amount.
        var dialog = new ManageCreditsDialogViewModel { CurrentBalance = 50, OrganizationCredits = 100, AmountText = "120" };
        Assert.False(dialog.CanConfirm);
        Assert.Contains("organization has (100", dialog.ValidationError);

        dialog.AmountText = "60";
        Assert.True(dialog.CanConfirm);
        // 60 fits in the pool of 100, so the new balance is 50 + 60 = 110.
        Assert.Equal(110, dialog.NewBalance);

        // Remove mode checks the amount against the member's own 50, so the 60 still entered is
        // too much.
        dialog.IsAddMode = false;
        Assert.False(dialog.CanConfirm);
        Assert.Contains("user has (50", dialog.ValidationError);

        dialog.AmountText = "20";
        Assert.True(dialog.CanConfirm);
        // 20 fits in the member's 50, so 50 - 20 = 30.
        Assert.Equal(30, dialog.NewBalance);
    }
}
