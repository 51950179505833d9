/*
 * Drives an organization admin screen: it loads dashboard figures, a searchable and paged member
 * list and a paged credit history from the organization HTTP client, and exposes commands that
 * invite, adjust, remove or open members, buy credits and delete the organization. Load starts a
 * fresh cancellation scope that LoadMembers and LoadCreditHistory pick up, so a later Load or
 * Unloaded stops earlier work from publishing results. Expanding a section or editing the search
 * text triggers its loader directly, while Load reloads only the sections that are already
 * expanded. Every server call reads the organization id from Membership, so Membership must be set
 * before any load or command runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using NorbeTo.Core;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Organizations.Messages;
using NorbeTo.Core.Organizations.Models;
using NorbeTo.Domain.Organizations;
using NorbeTo.Extensions;
using NorbeTo.Services;
using NorbeTo.UserControls.Organizations;
using NorbeTo.ViewModels.Organizations.Admin;
using NorbeTo.Views.Pages.Account.Payments;
using NorbeTo.Views.Pages.Organizations;
using System.Linq;
using Wpf.Ui;
using Wpf.Ui.Abstractions;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.Organizations
{
    public partial class OrganizationAdminViewModel : OrganizationViewModelBase
    {
        private readonly IContentDialogManager _contentDialogManager;
        private readonly IServiceProvider _serviceProvider;
        private readonly INavigationService _navigationService;
        private readonly INavigationViewPageProvider _pageService;
        /// <summary>
        /// Created anew by each Load and cleared by Unloaded; the loaders read its token when they
        /// start, falling back to CancellationToken.None when it is null.
        /// </summary>
        private CancellationTokenSource? _cts;

        [ObservableProperty]
        private UserOrganizationMemberResponse _membership;
        [ObservableProperty]
        private AdminDashboardModel _dashboard = new();
        [ObservableProperty]
        private ObservableCollection<OrganizationMember> _organizationMembers;
        [ObservableProperty]
        private int _currentMembersPage = 1;
        [ObservableProperty]
        private int _membersPageSize = 20;
        [ObservableProperty]
        private bool _isLoadingMembers;
        /// <summary>Whether the member list is expanded (loaded on first expand, auto-reloaded on subsequent expands).</summary>
        private bool _isMembersExpanded = true;
        public bool IsMembersExpanded
        {
            get => _isMembersExpanded;
            set
            {
                // SetProperty returns true only on an actual change, so a reload happens only on a
                // false-to-true transition, never on collapse or on a repeated true.
                if (SetProperty(ref _isMembersExpanded, value) && value)
                    _ = LoadMembers(CurrentMembersPage, true);
            }
        }
        private string _memberSearchText = string.Empty;
        public string MemberSearchText
        {
            get => _memberSearchText;
            set
            {
                if (SetProperty(ref _memberSearchText, value))
                {
                    // A new filter can have fewer pages than the current page number, so paging
                    // restarts at 1 before the filtered load.
                    CurrentMembersPage = 1;
                    _ = LoadMembers(1, true);
                }
            }
        }
        /// <summary>
        /// Re-evaluates the delete command's CanExecute on each keystroke, so the button enables
        /// only once the text matches the organization name.
        /// </summary>
        [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DeleteOrganizationCommand))]
        private string _deleteConfirmationText = string.Empty;
        [ObservableProperty]
        private List<CreditTransaction> _transactions;
        [ObservableProperty]
        private bool _isLoadingCreditHistory;
        [ObservableProperty]
        private int _totalTransactions;
        [ObservableProperty]
        private int _currentTransactionsPage = 1;
        [ObservableProperty]
        private int _transactionsPageSize = 20;
        private bool _isCreditHistoryExpanded;
        /// <summary>Whether the credit transactions list is expanded (loaded on first expand, auto-reloaded on subsequent expands).</summary>
        public bool IsCreditHistoryExpanded
        {
            get => _isCreditHistoryExpanded;
            set
            {
                // Only the transition to expanded fetches data, with the 300 ms minimum spinner
                // time, at the last page shown.
                if (SetProperty(ref _isCreditHistoryExpanded, value) && value)
                    _ = LoadCreditHistory(CurrentTransactionsPage, true);
            }
        }

        public OrganizationAdminViewModel(
            OrganizationHttpClient httpClient,
            IContentDialogManager contentDialogManager,
            IContentDialogService contentDialogService,
            INavigationService navigationService,
            INavigationViewPageProvider pageService,
            IServiceProvider serviceProvider)
            : base(httpClient, contentDialogService)
        {
            _contentDialogManager = contentDialogManager;
            _navigationService = navigationService;
            _serviceProvider = serviceProvider;
            _pageService = pageService;
        }

        /// <summary>
        /// Passes null services to the base, so this instance can only display data; when
        /// IsDesignMode is true it fills Membership, OrganizationMembers and Dashboard with fixed
        /// sample values, and otherwise leaves them unset.
        /// </summary>
        public OrganizationAdminViewModel()
            : base(null!, null!)
        {
#pragma warning disable MVVMTK0034
            if (IsDesignMode)
            {
                Membership = new()
                {
                    JoinedAt = DateTime.Now.AddDays(-7),
                    OrganizationName = "Test organization",
                    OrganizationType = OrganizationType.Enterprise,
                    Role = OrganizationMemberRole.Admin,
                    UserId = "1"
                };
                OrganizationMembers =
                [
                    new()
                    {
                        OrganizationId = Guid.NewGuid(),
                        UserId = "1",
                        UserEmail = "test@example.com",
                        LastActive = DateTime.Now.AddDays(-2),
                        Credits = 10,
                        Role = OrganizationMemberRole.Admin
                    }
                ];
                Dashboard = (new AdminDashboardModel
                {
                    OrganizationCredits = 69,
                    TopResourceUsers = [
                        new()
                        {
                            UserEmail = "user@example.com",
                            AllocatedCredits = 100,
                            UsedCredits = 50,
                            UsagePercentage = 50,
                            Color = "#00D0EA"
                        },
                        new()
                        {
                            UserEmail = "userWithSuperLongEmailTatDoesNotFit@example.com",
                            AllocatedCredits = 100,
                            UsedCredits = 50,
                            UsagePercentage = 50,
                            Color = "#00D0EA"
                        },
                        new()
                        {
                            UserEmail = "user@example.com",
                            AllocatedCredits = 100,
                            UsedCredits = 50,
                            UsagePercentage = 50,
                            Color = "#00D0EA"
                        },
                        new()
                        {
                            UserEmail = "user@example.com",
                            AllocatedCredits = 100,
                            UsedCredits = 50,
                            UsagePercentage = 50,
                            Color = "#00D0EA"
                        },
                        new()
                        {
                            UserEmail = "user@example.com",
                            AllocatedCredits = 100,
                            UsedCredits = 50,
                            UsagePercentage = 50,
                            Color = "#00D0EA"
                        }
                    ]
                });
            }
#pragma warning restore MVVMTK0034
        }

        public async Task Load(Guid organizationId)
        {
            // Cancels any load still running from an earlier call before replacing the source, so
            // its results are discarded at their cancellation checks.
            _cts?.Cancel();
            _cts?.Dispose();
            // Linking means that cancelling either this source or the one behind
            // CancellationTokenSource.Token stops this load and the section loads it starts.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token);
            var token = _cts.Token;

            var dashboardDataResult = await Task.Run(() => _httpClient.GetAdminDashboardData(organizationId, token));
            // Returns silently when superseded, so a slow response from an earlier call cannot
            // overwrite newer data.
            if (token.IsCancellationRequested) return;

            if (!dashboardDataResult.Succeeded)
            {
                dashboardDataResult.SendErrorNotificationMessage();
                return;
            }

            var dashboardData = dashboardDataResult.Value;

            Dashboard = AdminDashboardModel.FromResponse(dashboardData);
            // Auto-reload sections that are already expanded (e.g. after membership changes)
            if (IsMembersExpanded)
                await LoadMembers(CurrentMembersPage);
            if (IsCreditHistoryExpanded)
                await LoadCreditHistory(CurrentTransactionsPage);
        }

        public void Unloaded()
        {
            // Leaves later loader calls on CancellationToken.None, so a load started after unload
            // still completes and updates state.
            _cts?.Cancel();
            _cts?.Dispose();
            _cts = null;
        }

        [RelayCommand]
        private async Task PurchaseCredits()
        {
            var purchaseDialogViewModel = _serviceProvider.GetRequiredService<PurchaseCreditsDialogViewModel>();
            var dialog = new PurchaseCreditsDialog(purchaseDialogViewModel, _contentDialogService.GetDialogHost());

            // Any result other than Primary, including closing the dialog, ends the purchase
            // without navigating.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;

            var checkoutSessionPage = _pageService.GetPage<CheckoutSessionPage>();
            // The checkout page instance comes from the page provider and is configured before
            // navigation, so it opens with this organization and the bundle key of the selected
            // pack.
            checkoutSessionPage.ViewModel.ForOrganizationCredits(Membership.OrganizationId, dialog.ViewModel.SelectedPack.BundleKey);
            _navigationService.NavigateWithHierarchy(typeof(CheckoutSessionPage));
        }

        [RelayCommand]
        private Task LoadNextMembersPage() => LoadMembers(CurrentMembersPage + 1);

        [RelayCommand]
        private Task LoadPreviousMembersPage() => LoadMembers(CurrentMembersPage - 1);

        private async Task LoadMembers(int page, bool addMinLoadingTime = false)
        {
            var ct = _cts?.Token ?? CancellationToken.None;
            // Captures the filter at request time so the result can be matched against the filter
            // that is current when it arrives.
            var searchText = MemberSearchText;
            IsLoadingMembers = true;
            try
            {
                // With addMinLoadingTime the spinner stays up at least 300 ms, even when the
                // response is faster, because both tasks are awaited together.
                var minLoadingTaskDelay = addMinLoadingTime ? Task.Delay(300, ct) : Task.CompletedTask;
                var membersTask = Task.Run(() => _httpClient.GetOrganizationMembers(Membership.OrganizationId, page, MembersPageSize, searchText), ct);

                await Task.WhenAll(minLoadingTaskDelay, membersTask);
                // Drops stale results: if the text changes from "a" to "ab" while the "a" request
                // is in flight, the "a" response is ignored and only the "ab" load publishes.
                if (ct.IsCancellationRequested || searchText != MemberSearchText) return;
                var membersResult = await membersTask;

                if (!membersResult.Succeeded)
                {
                    membersResult.SendErrorNotificationMessage();
                    return;
                }

                SetOrganizationMembers(membersResult);
            }
            finally
            {
                // Runs on every exit path, including the early returns, so the loading flag never
                // stays set.
                IsLoadingMembers = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanRemoveMember))]
        private async Task RemoveMember(OrganizationMember member)
        {
            // The base helper returns whether the member was removed together with the server
            // response that carries the updated organization balance.
            var (removed, response) = await RemoveMemberInternal(Membership.OrganizationId, member.UserId, member.UserEmail);

            if (removed)
            {
                OrganizationMembers.Remove(member);
                // Adjusts the dashboard locally instead of reloading it; the credit history is
                // refreshed because a removal can add transactions.
                Dashboard.TotalMembers--;
                Dashboard.OrganizationCredits = response.OrganizationBalance;
                await LoadCreditHistory(CurrentTransactionsPage);
            }
        }

        private bool CanRemoveMember(OrganizationMember member)
            => member.UserId != Membership.UserId;

        [RelayCommand]
        private void ManageMember(OrganizationMember member)
        {
            var vm = _serviceProvider.GetRequiredService<OrganizationMemberDetailsViewModel>();
            // The details view model is resolved from the container and initialised with the
            // admin's membership and the current organization balance before the page opens.
            vm.InitForAdmin(Membership, member.UserId, Dashboard.OrganizationCredits);
            _navigationService.NavigateWithHierarchy(typeof(OrganizationMemberDetailsPage), vm);
        }

        [RelayCommand]
        private async Task AdjustMemberCredits(OrganizationMember member)
        {
            var (updated, response) = await AdjustMemberCredits(Membership.OrganizationId, member.UserId, member.UserEmail, member.Credits, Dashboard.OrganizationCredits);

            if (updated)
            {
                // Updates the row immediately, then Load refetches the dashboard and the expanded
                // sections so the organization balance matches the server.
                member.Credits = response.AmountAfterUpdate;
                await Load(Membership.OrganizationId); //Refresh whole dashboard to get latest data on  organization credits
            }
        }

        [RelayCommand]
        private async Task InviteMember()
        {
            var email = await _contentDialogManager.ShowTextInputAsync(
                "Invite Member", "Enter user Email:"
            );
            // An empty or null result, such as a cancelled dialog, sends nothing.
            if (string.IsNullOrEmpty(email))
                return;

            // Invitations from here are always created with the Member role.
            var result = await _httpClient.InviteToOrganization(Membership.OrganizationId, email, OrganizationMemberRole.Member);
            if (result.Succeeded)
            {
                // Only the counter changes locally; the member list is not reloaded, since an
                // invitation does not add a member.
                Dashboard.PendingInvitations++;
                SnackNotification.Success($"Invitation sent to '{email}'", "Success").Send();
            }
            else
                result.SendErrorNotificationMessage();
        }

        private void SetOrganizationMembers(Result<PagedResult<OrganizationMemberResponse>> membersResult)
        {
            // Replaces the whole collection instead of editing it in place, so bindings see a
            // single property change per page.
            OrganizationMembers = new(membersResult.Value.Items.Select(OrganizationMember.FromResponse));
            Dashboard.TotalMembers = membersResult.Value.TotalCount;
            CurrentMembersPage = membersResult.Value.Page;
        }

        [RelayCommand]
        private Task LoadNextTransactionsPage() => LoadCreditHistory(CurrentTransactionsPage + 1, true);

        [RelayCommand]
        private Task LoadPreviousTransactionsPage() => LoadCreditHistory(CurrentTransactionsPage - 1, true);

        private async Task LoadCreditHistory(int page, bool addMinLoadingTime = false)
        {
            var ct = _cts?.Token ?? CancellationToken.None;

            IsLoadingCreditHistory = true;
            try
            {
                // The continuation absorbs cancellation of the delay, so Task.WhenAll does not
                // fault when the token is cancelled mid-wait.
                var minLoadingTaskDelay = addMinLoadingTime ? Task.Delay(300, ct).ContinueWith(_ => { }, TaskScheduler.Default) : Task.CompletedTask;
                // The request itself gets no token; cancellation is honoured only by the check
                // after both tasks finish.
                var transactionsTask = Task.Run(() => _httpClient.GetOrganizationCreditHistory(Membership.OrganizationId, page, TransactionsPageSize));

                await Task.WhenAll(minLoadingTaskDelay, transactionsTask);
                if (ct.IsCancellationRequested) return;
                var result = await transactionsTask;

                if (!result.Succeeded)
                {
                    result.SendErrorNotificationMessage();
                    return;
                }

                SetCreditHistory(result);
            }
            finally
            {
                IsLoadingCreditHistory = false;
            }
        }

        private void SetCreditHistory(Result<PagedResult<OrganizationCreditTransactionResponse>> result)
        {
            // Builds a new list so the bound view receives one replacement notification for the
            // page.
            Transactions = [.. result.Value.Items.Select(CreditTransaction.FromResponse)];
            TotalTransactions = result.Value.TotalCount;
            CurrentTransactionsPage = result.Value.Page;
        }

        [RelayCommand(CanExecute = nameof(CanDeleteOrganization))]
        private async Task DeleteOrganization()
        {
            var organizationId = Membership.OrganizationId;
            // Uses CancellationToken.None so leaving the page does not interrupt a deletion that
            // is under way.
            var result = await _httpClient.DeleteOrganization(organizationId, CancellationToken.None);
            if (!result.Succeeded)
            {
                result.SendErrorNotificationMessage();
                return;
            }

            SnackNotification.Success("Organization has been successfully deleted", "Success").Send();
            // Other components learn of the deletion through this message; this view model does no
            // further cleanup or navigation itself.
            WeakReferenceMessenger.Default.Send(new OrganizationDeletedMessage(organizationId));
        }

        private bool CanDeleteOrganization()
           => !string.IsNullOrEmpty(DeleteConfirmationText) && DeleteConfirmationText == Membership?.OrganizationName;
    }
}
