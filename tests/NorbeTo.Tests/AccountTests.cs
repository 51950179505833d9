using System.Net;
using System.Net.Http.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core.Authentication;
using NorbeTo.Core.Authentication.Abstractions;
using NorbeTo.Core.ExternalClients;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Services;
using NorbeTo.Core.ExternalClients.Server.Payment;
using NorbeTo.Core.Payments;
using NorbeTo.ViewModels.Account;
using NorbeTo.ViewModels.Account.Payments;
using Wpf.Ui.Appearance;
using NorbeTo.UserControls.Organizations;
using NorbeTo.ViewModels.Organizations;
using Wpf.Ui;
using Xunit;

namespace NorbeTo.Tests;

/// <summary>
/// The account area's view models over Core's own clients, with a test handler in place of the
/// server (no token handlers: these calls need none).
/// </summary>
public class AccountTests
{
    private sealed class FakeServer(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public List<string> Paths { get; } = [];
        public List<string> Bodies { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Paths.Add(request.Method + " " + request.RequestUri!.PathAndQuery);
            Bodies.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct));
            return answer(request);
        }
    }

    private sealed class DarkTheme : IThemeService
    {
        public ApplicationTheme GetTheme() => ApplicationTheme.Dark;
    }

    private static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = JsonContent.Create(body) };

    private static ServiceProvider Services(FakeServer server)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        services.AddHttpClient(HttpClientNames.Server, c => c.BaseAddress = new Uri("http://server.test/"))
            .ConfigurePrimaryHttpMessageHandler(() => server);
        services.AddScoped<ServerHttpClient>();
        services.AddScoped<OrganizationHttpClient>();
        services.AddSingleton<IJwtManager, JwtManager>();
        services.AddSingleton<IDataProtection, DPAPIProtection>();
        services.AddSingleton<IRefreshTokenClient, RefreshTokenClient>();
        services.AddSingleton<SignOutRequestService>();
        services.AddSingleton<AccessTokenRefresher>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddSingleton<IPasswordValidator, PasswordValidator>();
        services.AddSingleton<ISnackbarService, SnackbarService>();
        services.AddTransient<SecurityViewModel>();
        services.AddScoped<PaymentHttpClient>();
        services.AddScoped<IPaymentService, PaymentService>();
        services.AddSingleton<INavigationService, NavigationService>();
        services.AddSingleton<IThemeService, DarkTheme>();
        services.AddTransient<CheckoutSessionViewModel>();
        services.AddSingleton<IContentDialogService, ContentDialogService>();
        services.AddTransient<NoOrganizationViewModel>();
        services.AddTransient<OrganizationRoutingViewModel>();
        return services.BuildServiceProvider();
    }

    [Fact]
    public async Task OrganizationRouting_WithoutMembership_ShowsNoOrganizationWithThePendingInvitations()
    {
        var invitation = Guid.NewGuid();
        var server = new FakeServer(request => request.RequestUri!.AbsolutePath switch
        {
            "/api/organization/member" => Json(Array.Empty<object>()),
            "/api/organization/invite" => Json(new[] { new { id = invitation, organizationId = Guid.NewGuid() } }),
            _ => new HttpResponseMessage(HttpStatusCode.NotFound)
        });
        using var provider = Services(server);
        var routing = provider.GetRequiredService<OrganizationRoutingViewModel>();

        await routing.Load();

        var state = Assert.IsType<NoOrganizationViewModel>(routing.CurrentState);
        Assert.Equal(invitation, Assert.Single(state.PendingInvitations).Id);
        Assert.False(routing.IsLoading);
    }

    [Fact]
    public async Task ChangePassword_RefusesAWeakOrUnconfirmedPasswordLocally_AndShowsTheServersRefusal()
    {
        var server = new FakeServer(_ => Json(new { error = "The current password is wrong" }, HttpStatusCode.BadRequest));
        using var provider = Services(server);
        var security = provider.GetRequiredService<SecurityViewModel>();
        security.CurrentPassword = "Old-Pass1";

        security.NewPassword = security.PasswordConfirm = "weakpass";
        await security.ChangePassword();
        security.NewPassword = "Strong-Pass1";
        await security.ChangePassword();
        Assert.True(security.HasErrors);
        Assert.Empty(server.Paths);

        security.PasswordConfirm = "Strong-Pass1";
        await security.ChangePassword();
        Assert.Equal(["POST /api/account/change-password"], server.Paths);
        Assert.Equal("The current password is wrong", security.PasswordChangeError);
    }

    [Fact]
    public async Task CreditsCheckout_AsksForASessionForThePackAndTheme_AndOpensItsUrl()
    {
        var server = new FakeServer(_ => Json(new { checkoutUrl = "https://pay.test/session/1" }));
        using var provider = Services(server);
        var checkout = provider.GetRequiredService<CheckoutSessionViewModel>();
        checkout.ForCreditPurchase(CreditsBundle.Large);

        await checkout.LoadSessionUrlAsync();

        Assert.Equal(["POST /api/payment/checkout-session/credits"], server.Paths);
        Assert.Contains("\"creditsBundle\":\"Large\"", server.Bodies[0]);
        Assert.Contains("\"appTheme\":\"Dark\"", server.Bodies[0]);
        Assert.Equal("https://pay.test/session/1", checkout.Url);
    }

    [Fact]
    public void ManageCredits_AddingDrawsOnTheOrganizationPool_RemovingOnTheMembersBalance()
    {
        var dialog = new ManageCreditsDialogViewModel { CurrentBalance = 50, OrganizationCredits = 100, AmountText = "120" };
        Assert.False(dialog.CanConfirm);
        Assert.Contains("organization has (100", dialog.ValidationError);

        dialog.AmountText = "60";
        Assert.True(dialog.CanConfirm);
        Assert.Equal(110, dialog.NewBalance);

        dialog.IsAddMode = false;
        Assert.False(dialog.CanConfirm);
        Assert.Contains("user has (50", dialog.ValidationError);

        dialog.AmountText = "20";
        Assert.True(dialog.CanConfirm);
        Assert.Equal(30, dialog.NewBalance);
    }
}
