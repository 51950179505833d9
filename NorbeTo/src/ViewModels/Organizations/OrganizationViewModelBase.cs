/*
 * Provides the credit adjustment and member removal flows shared by organization view models. Each
 * method shows a dialog, calls the organization HTTP client only after the user confirms, reports
 * the outcome through a snack notification or an error, and returns a tuple pairing the
 * confirmation outcome with the server response. Derived classes supply the client and the dialog
 * service through the constructor and use the response to refresh their own state.
 */
using System.Diagnostics.CodeAnalysis;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Organizations.Models;
using NorbeTo.Extensions;
using NorbeTo.UserControls.Organizations;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.Organizations;

/// <summary>
/// Base class for organization-related view models with common functionality for credit management.
/// </summary>
public abstract class OrganizationViewModelBase : ViewModelBase
{
    protected readonly OrganizationHttpClient _httpClient;
    protected readonly IContentDialogService _contentDialogService;

    protected OrganizationViewModelBase(OrganizationHttpClient httpClient, IContentDialogService contentDialogService)
    {
        _httpClient = httpClient;
        _contentDialogService = contentDialogService;
    }

    /// <summary>
    /// Shows the ManageCreditsDialog and performs the credit adjustment if confirmed.
    /// </summary>
    /// <returns>A tuple containing whether the dialog was confirmed and the response on success.</returns>
    protected async Task<(bool Success, UpdateUserCreditsResponse? Response)> AdjustMemberCredits(
        Guid organizationId,
        string userId,
        string? userEmail,
        decimal currentBalance,
        decimal organizationCredits)
    {
        // Captured by the OnConfirm closure and assigned only after a successful server call, so
        // it stays null if the user cancels or every attempt fails.
        UpdateUserCreditsResponse? response = null;
        
        var dialog = new ManageCreditsDialog(
            new ManageCreditsDialogViewModel
            {
                UserEmail = userEmail ?? "Unknown",
                CurrentBalance = currentBalance,
                OrganizationCredits = organizationCredits,
                OnConfirm = async viewModel =>
                {
                    var creditsAmount = viewModel.Amount;

                    // The dialog's mode picks allocation or deduction; both calls take the same
                    // organization, user and amount, so an amount of 50 in add mode allocates 50
                    // credits.
                    var result = await (viewModel.IsAddMode
                        ? _httpClient.AllocateUserCredits(organizationId, userId, creditsAmount)
                        : _httpClient.DeductUserCredits(organizationId, userId, creditsAmount));

                    if (!result.Succeeded)
                    {
                        // Returning false reports the failure to the dialog view model, with the
                        // server error or a fallback message.
                        viewModel.SetError(result.Error ?? "Failed to update credits");
                        return false;
                    }

                    // A null email appears as empty quotes here, while the dialog itself shows
                    // Unknown.
                    SnackNotification
                        .Success($"'{userEmail}' credits have been updated successfully.", "Success")
                        .Send();
                    response = result.Value;

                    return true;
                }
            },
            _contentDialogService.GetDialogHost());

        var dialogResult = await dialog.ShowAsync();
        
        // Success reflects only which button closed the dialog; the response comes separately from
        // the closure.
        return (dialogResult == ContentDialogResult.Primary, response);
    }

    /// <summary>
    /// Shows a confirmation dialog and removes a member from an organization, returning unused credits to the organization.
    /// </summary>
    /// <returns>A tuple containing whether the user confirmed and the removal result on success.</returns>
    protected async Task<(bool Success, RemoveMemberResponse? Result)> RemoveMemberInternal(
        Guid organizationId,
        string userId,
        string? userEmail)
    {
        var messageBox = new MessageBox
        {
            Title = @"Remove Member",
            Content =
                $@"Are you sure you want to remove '{userEmail}' user from organization? Unused credits will be returned back to your organization",
            PrimaryButtonText = "Remove",
            CloseButtonText = "Cancel"
        };
        
        var dialogResult = await messageBox.ShowDialogAsync();
    
        // Cancelling or closing the box returns without contacting the server.
        if (dialogResult != Wpf.Ui.Controls.MessageBoxResult.Primary)
            return (false, null);
        
        var result = await _httpClient.RemoveOrganizationMember(organizationId, userId);
                    
        if (!result.Succeeded)
        {
            result.SendErrorNotificationMessage();
            return (false, null);
        }

        // CreditsRecovered reports the unused credits the server returned to the organization.
        SnackNotification
            .Success($"Member '{userEmail}' has been removed from the organization. Credits recovered: {result.Value.CreditsRecovered}", "Success")
            .Send();

        return (true, result.Value);
    }
}
