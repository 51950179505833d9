/*
 * Backs a page that shows one organization member's details and credit history, either to an
 * organization admin or to the member on their own profile. A caller must run one of the two Init
 * methods first; they fix the view mode, organization id and user id once. Load then fetches the
 * member details and, if the history panel is open, the current page of transactions. Each Load
 * swaps in a new cancellation source linked to the base class's token, and the detail and history
 * fetches read their token from it. Admin actions go through base-class helpers, and leaving the
 * organization broadcasts an OrganizationLeftMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Organizations.Messages;
using NorbeTo.Core.Organizations.Models;
using NorbeTo.Extensions;
using NorbeTo.ViewModels.Organizations.Details;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;

namespace NorbeTo.ViewModels.Organizations;

public partial class OrganizationMemberDetailsViewModel : OrganizationViewModelBase
{
    private readonly INavigationService _navigationService;

    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set by whichever Init runs first; later Init calls are ignored, so a reused instance keeps
    /// its first mode and ids.
    /// </summary>
    private bool isInitialized;
    private Guid _organizationId;
    private string _userId;

    [ObservableProperty]
    private UserOrganizationMemberResponse _adminMember;

    [ObservableProperty]
    private decimal _organizationCredits;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdminMode))]
    private PageViewMode _viewMode;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RemoveMemberCommand))]
    private bool _isLoadingMemberDetails;

    [ObservableProperty]
    private OrganizationMemberDetails _memberDetails;

    [ObservableProperty]
    private List<CreditTransaction> _transactions;

    [ObservableProperty]
    private bool _isLoadingCreditHistory;

    [ObservableProperty]
    private int _totalTransactions;

    [ObservableProperty]
    private int _currentTransactionsPage = 1;

    [ObservableProperty]
    private int _transactionsPageSize = 15;

    /// <summary>
    /// Hand-written backing field rather than ObservableProperty, so that the property setter can
    /// start a history load.
    /// </summary>
    private bool _isCreditHistoryExpanded;

    public OrganizationMemberDetailsViewModel(
        OrganizationHttpClient httpClient,
        INavigationService navigationService,
        IContentDialogService contentDialogService)
        : base(httpClient, contentDialogService)
    {
        _navigationService = navigationService;
    }

    public void InitForAdmin(UserOrganizationMemberResponse adminMembership, string userId, decimal organizationCredits)
    {
        ArgumentException.ThrowIfNullOrEmpty(userId);

        // The argument check above still runs, so an empty userId throws even on an already
        // initialized instance.
        if (isInitialized)
        {
            return;
        }

        ViewMode = PageViewMode.Admin;

        AdminMember = adminMembership;
        OrganizationCredits = organizationCredits;

        // In admin mode the organization id comes from the admin's membership, not from a separate
        // argument.
        _organizationId = adminMembership.OrganizationId;
        _userId = userId;

        isInitialized = true;
    }

    public void InitForUserProfile(Guid organizationId, string userId)
    {
        ArgumentException.ThrowIfNullOrEmpty(userId);

        if (isInitialized)
        {
            return;
        }

        ViewMode = PageViewMode.UserProfile;

        _organizationId = organizationId;
        _userId = userId;

        isInitialized = true;
    }

    public async Task Load()
    {
        if (!isInitialized)
        {
            throw new InvalidOperationException("ViewModel is not initialized");
        }

        // Cancelling the previous source signals any load still running from an earlier Load, so
        // its late results are not applied over the new ones.
        _cts?.Cancel();
        _cts?.Dispose();

        _cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationTokenSource.Token);

        await LoadMemberDetails();

        // The history is refetched only while its panel is open, and here without the minimum
        // loading delay.
        if (IsCreditHistoryExpanded)
        {
            await LoadCreditHistory(CurrentTransactionsPage);
        }
    }

    public bool IsAdminMode => ViewMode == PageViewMode.Admin;

    private async Task LoadMemberDetails()
    {
        // Falls back to None only before the first Load has created a source.
        var token = _cts?.Token ?? CancellationToken.None;

        IsLoadingMemberDetails = true;

        try
        {
            // On failure an error notification is sent and MemberDetails keeps its previous value.
            var result = await Task.Run(() => _httpClient.GetMemberDetails(_organizationId, _userId, token));

            if (!result.Succeeded)
            {
                result.SendErrorNotificationMessage();
                return;
            }

            MemberDetails = OrganizationMemberDetails.FromResponse(result.Value);
        }
        finally
        {
            // Reset in finally so the remove command's CanExecute is re-evaluated even if the
            // fetch throws.
            IsLoadingMemberDetails = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRemoveMember))]
    private async Task RemoveMember()
    {
        var result = await RemoveMemberInternal(MemberDetails.OrganizationId, MemberDetails.UserId, MemberDetails.UserEmail);

        if (result.Success)
        {
            _navigationService.GoBack();
        }
    }

    private bool CanRemoveMember()
    {
        // An admin cannot remove their own membership; details must also be loaded for the ids to
        // be compared.
        return MemberDetails is not null &&
            AdminMember is not null &&
            MemberDetails.UserId != AdminMember.UserId &&
            IsAdminMode;
    }

    [RelayCommand]
    private async Task ManageCredits()
    {
        var result = await AdjustMemberCredits(MemberDetails.OrganizationId, MemberDetails.UserId, MemberDetails.UserEmail, MemberDetails.Credits, OrganizationCredits);

        if (result.Success)
        {
            // The local values are updated from the response straight away, then Load refetches
            // the details from the server.
            MemberDetails.Credits = result.Response.AmountAfterUpdate;
            OrganizationCredits = result.Response.OrganizationAmountAfterUpdate;

            await Load();
        }
    }

    public bool IsCreditHistoryExpanded
    {
        get => _isCreditHistoryExpanded;
        set
        {
            if (SetProperty(ref _isCreditHistoryExpanded, value))
            {
                if (value)
                {
                    // Fire-and-forget, and only when the value actually changes to true, because
                    // SetProperty returns false when the value is unchanged.
                    _ = LoadCreditHistory(CurrentTransactionsPage, true);
                }
            }
        }
    }

    [RelayCommand]
    private Task LoadNextTransactionsPage()
    {
        // Relative to CurrentTransactionsPage, which holds the page the server last reported; from
        // page 2 this requests page 3.
        return LoadCreditHistory(CurrentTransactionsPage + 1, true);
    }

    [RelayCommand]
    private Task LoadPreviousTransactionsPage()
    {
        return LoadCreditHistory(CurrentTransactionsPage - 1, true);
    }

    private async Task LoadCreditHistory(int page, bool addMinLoadingTime = false)
    {
        var token = _cts?.Token ?? CancellationToken.None;

        IsLoadingCreditHistory = true;

        try
        {
            // When requested, the loading state lasts at least 300 ms. ContinueWith turns a
            // cancelled delay into a completed task, so WhenAll does not throw and the token check
            // below handles it.
            var minLoadingTask = addMinLoadingTime ? Task.Delay(300, token).ContinueWith(_ => { }, TaskScheduler.Default) : Task.CompletedTask;

            // This call gets no token, so cancellation only takes effect at the check after both
            // tasks finish; it also needs MemberDetails to be loaded.
            var transactionsTask = Task.Run(() => _httpClient.GetUserCreditHistory(MemberDetails!.OrganizationId, MemberDetails.UserId, page, TransactionsPageSize));

            await Task.WhenAll(minLoadingTask, transactionsTask);

            // A newer Load cancelled this token, so the result is dropped rather than overwriting
            // newer state.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // The task has already finished, so awaiting it only unwraps its result.
            var transactionsResult = await transactionsTask;

            if (!transactionsResult.Succeeded)
            {
                transactionsResult.SendErrorNotificationMessage();
                return;
            }

            SetCreditHistory(transactionsResult);
        }
        finally
        {
            IsLoadingCreditHistory = false;
        }
    }

    private void SetCreditHistory(Result<Core.PagedResult<OrganizationCreditTransactionResponse>> result)
    {
        Transactions = result.Value.Items.Select(CreditTransaction.FromResponse).ToList();
        TotalTransactions = result.Value.TotalCount;

        // Uses the page number the server returns rather than the page that was requested.
        CurrentTransactionsPage = result.Value.Page;
    }

    [RelayCommand]
    private async Task LeaveOrganization()
    {
        // Leaving applies only to the member's own profile view, not to admin mode.
        if (ViewMode != PageViewMode.UserProfile)
        {
            return;
        }

        var confirmationResult = System.Windows.Forms.MessageBox.Show("Do you confirm that you want to leave this organization?", "Are you sure", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        if (confirmationResult != DialogResult.Yes)
        {
            return;
        }

        // Unlike the other fetches, this call is not cancellable and does not run through
        // Task.Run.
        var result = await _httpClient.LeaveOrganization(_organizationId, CancellationToken.None);

        if (!result.Succeeded)
        {
            result.SendErrorNotificationMessage();
            return;
        }

        SnackNotification.Success("You've successfully left the organization", "Success").Send();

        WeakReferenceMessenger.Default.Send(new OrganizationLeftMessage(_organizationId));
    }

    public enum PageViewMode
    {
        /// <summary>
        /// Default value, held until one of the Init methods sets a real mode.
        /// </summary>
        None,
        Admin,
        UserProfile
    }
}
