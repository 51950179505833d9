/*
 * Drives the screen for a user who has no organization: it loads the user's pending invitations
 * from the server, lets them accept or decline each one, and opens a dialog for creating a new
 * organization. Every server call goes through the organization HTTP client. Failures become snack
 * notifications, and successful creates or accepts are broadcast on the default weak-reference
 * messenger so other parts of the app can react. Two busy flags stop overlapping requests: one is
 * checked inside CreateOrganization, and the other disables both invitation commands while a
 * request runs. The create dialog is given this instance.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core.Organizations.Messages;
using NorbeTo.Core.Organizations.Models;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Domain.Organizations;
using NorbeTo.Extensions;
using NorbeTo.UserControls.Organizations;
using Wpf.Ui;

namespace NorbeTo.ViewModels.Organizations;

/// <summary>
/// Represents a view model for the NoOrganization view.
/// </summary>
public partial class NoOrganizationViewModel : ViewModelBase
{
    private readonly OrganizationHttpClient _httpClient;
    private readonly IContentDialogService _contentDialogService;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCreateOrganization))]
    private string _organizationName;
    
    /// <summary>
    /// Refreshed whenever OrganizationName changes; a blank or whitespace-only name such as "   "
    /// yields false.
    /// </summary>
    public bool CanCreateOrganization => !string.IsNullOrWhiteSpace(OrganizationName);

    [ObservableProperty]
    private SnackNotification? _createNotification;

    [ObservableProperty]
    private bool _isCreatingOrganization;

    /// <summary>
    /// One flag is shared by both invitation commands, so while any accept or decline is running,
    /// every invitation's buttons are disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AcceptInvitationCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeclineInvitationCommand))]
    private bool _isProcessingInvitation;

    [ObservableProperty]
    private ObservableCollection<OrganizationInvitationResponse> _pendingInvitations = new();

    public NoOrganizationViewModel(
        OrganizationHttpClient httpClient,
        IContentDialogService contentDialogService)
    {
        _httpClient = httpClient;
        _contentDialogService = contentDialogService;
    }

    /// <summary>
    /// Loads the view model with data from the server.
    /// </summary>
    public async Task Load()
    {
        // If the call fails, an error notification is sent and the current list is left unchanged.
        var result = await _httpClient.GetUserInvites();
        if (!result.Succeeded)
        {
            result.SendErrorNotificationMessage();
            return;
        }

        // Assigns a new collection instead of clearing the old one, so the generated setter raises
        // a change notification for bindings.
        PendingInvitations = new ObservableCollection<OrganizationInvitationResponse>(result.Value);
    }

    /// <summary>
    /// Triggers a create organization dialog.
    /// </summary>
    [RelayCommand]
    private async Task OpenCreateOrganizationDialog()
    {
        var dialogHost = _contentDialogService.GetDialogHost();
        var dialog = new CreateOrganizationDialog(this, dialogHost);
        
        await dialog.ShowAsync();
    }
    
    /// <summary>
    /// Creates an organization. 
    /// </summary>
    /// <returns></returns>
    public async Task<bool> CreateOrganization()
    {
        // Returns false without contacting the server when the name is blank or a create is
        // already running, which blocks double submission.
        if (!CanCreateOrganization || IsCreatingOrganization)
        {
            return false;
        }
        
        IsCreatingOrganization = true;
        
        try
        {
            var request = new CreateOrganizationRequest()
            {
                Name = OrganizationName.Trim(),
                Type = default(OrganizationType)
            };

            var result = await _httpClient.CreateOrganization(request);
            if (!result.Succeeded)
            {
                // The error is stored on CreateNotification rather than sent globally; if the
                // server gave no message, fallback text is used.
                CreateNotification = SnackNotification.Error(result.Error ?? "Failed to create organization", "Oops");
                return false;
            }
            
            // Notify the user of the new organization.
            WeakReferenceMessenger.Default.Send(new OrganizationCreatedMessage(result.Value.Id));
            return true;
        }
        finally
        {
            // Runs even when the request throws, so the busy flag can never stay stuck at true.
            IsCreatingOrganization = false;
        }
    }

    /// <summary>
    /// Accepts an invitation.
    /// </summary>
    /// <param name="invitation"></param>
    [RelayCommand(CanExecute = nameof(CanProcessInvitation))]
    private async Task AcceptInvitation(OrganizationInvitationResponse invitation)
    {
        // There is no guard inside the method, so it relies on CanProcessInvitation to prevent
        // concurrent runs.
        IsProcessingInvitation = true;

        try
        {
            var result = await _httpClient.AcceptInvitation(invitation.OrganizationId, invitation.Id);
            if (!result.Succeeded)
            {
                result.SendErrorNotificationMessage();
                return;
            }
            
            SnackNotification.Success("Invitation has been accepted", "Success").Send();

            // The invitation is removed only after the server succeeds, so a failed one stays in
            // the list and can be retried.
            RemoveInvitation(invitation);
            
            // Notify the user of the new organization.
            WeakReferenceMessenger.Default.Send(new OrganizationJoinedMessage(invitation));
        }
        finally
        {
            IsProcessingInvitation = false;
        }
    }
    
    /// <summary>
    /// Declines an invitation.
    /// </summary>
    /// <param name="invitation"></param>
    [RelayCommand(CanExecute = nameof(CanProcessInvitation))]
    private async Task DeclineInvitation(OrganizationInvitationResponse invitation)
    {
        IsProcessingInvitation = true;
        
        try
        {
            // Decline the invitation.
            var result = await _httpClient.RejectInvitation(invitation.OrganizationId, invitation.Id);
            if (!result.Succeeded)
            {
                result.SendErrorNotificationMessage();
                return;
            }
            // Unlike accepting, declining broadcasts no messenger message.
            SnackNotification.Success("Invitation has been declined", "Success").Send();
            
            RemoveInvitation(invitation);
        }
        finally
        {
            IsProcessingInvitation = false;
        }
    }
    
    /// <summary>
    /// Removes a given invitation from the list of pending invitations.
    /// </summary>
    /// <param name="invitation"></param>
    private void RemoveInvitation(OrganizationInvitationResponse invitation)
    {
        PendingInvitations.Remove(invitation);
    }

    /// <summary>
    /// The invitation argument is ignored; the result depends only on the shared busy flag.
    /// </summary>
    private bool CanProcessInvitation(OrganizationInvitationResponse _) => !IsProcessingInvitation;
    
    public void ClearCreateOrganizationState()
    {
        // Setting the name to empty also makes CanCreateOrganization false.
        OrganizationName = string.Empty;
        CreateNotification = null;
    }
}
