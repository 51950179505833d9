/*
 * Chooses which organization view the current user sees and rebuilds it whenever an organization
 * is created, joined, left or deleted. Load fetches the user's memberships off the UI thread, then
 * resolves and loads a view model from the service provider: the no-organization view when there
 * is no membership, the admin view for admins, or the member details view for members. The chosen
 * view model becomes CurrentState, and IsLoading brackets the whole fetch.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Organizations.Messages;
using NorbeTo.Extensions;
using NorbeTo.ViewModels.Organizations.Admin;
using Microsoft.Extensions.DependencyInjection;

namespace NorbeTo.ViewModels.Organizations;

[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
public partial class OrganizationRoutingViewModel : ViewModelBase,
    IRecipient<OrganizationCreatedMessage>, 
    IRecipient<OrganizationLeftMessage>,
    IRecipient<OrganizationJoinedMessage>,
    IRecipient<OrganizationDeletedMessage>
{
    private readonly OrganizationHttpClient _httpClient;
    private readonly IServiceProvider _serviceProvider;
    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private object? _currentState;

    public OrganizationRoutingViewModel(OrganizationHttpClient httpClient, IServiceProvider serviceProvider)
    {
        _httpClient = httpClient;
        _serviceProvider = serviceProvider;
        // Registers for every message type this class implements as IRecipient; the messenger
        // keeps only a weak reference, and Dispose removes the registration.
        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    public async Task Load()
    {
        IsLoading = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so CurrentState and IsLoading
            // are set back on the calling thread.
            var result = await Task.Run(() => _httpClient.GetUserOrganizationMemberships()).ConfigureAwait(true);
            
            if (!result.Succeeded)
            {
                // On failure the error is reported and CurrentState keeps its previous view.
                result.SendErrorNotificationMessage();
                return;
            }

            // SingleOrDefault yields null when there is no membership and throws if the user has
            // more than one.
            var membership = result.Value.SingleOrDefault();
        
            CurrentState = membership switch
            {
                null => await CreateNoOrganizationState(),
                { Role: Domain.Organizations.OrganizationMemberRole.Admin } => await CreateOrganizationAdminState(membership),            
                { Role: Domain.Organizations.OrganizationMemberRole.Member } => await CreateOrganizationMemberState(membership),    
                _ => throw new NotImplementedException("Member view model is not implemented yet.")
            };
        }
        finally
        {
            // Runs on early return and on exceptions, so the loading flag never stays set.
            IsLoading = false;
        }
    }

    private async Task<NoOrganizationViewModel> CreateNoOrganizationState()
    {
        var viewModel = _serviceProvider.GetRequiredService<NoOrganizationViewModel>();
        await viewModel.Load().ConfigureAwait(true);
        return viewModel;
    }
    
    private async Task<OrganizationAdminViewModel> CreateOrganizationAdminState(Core.Organizations.Models.UserOrganizationMemberResponse membership)
    {
        var vm = _serviceProvider.GetRequiredService<OrganizationAdminViewModel>();
        vm.Membership = membership;
        await vm.Load(membership.OrganizationId);
        return vm;
    }
    
    private async Task<OrganizationMemberDetailsViewModel> CreateOrganizationMemberState(Core.Organizations.Models.UserOrganizationMemberResponse acceptedMembership)
    {
        var vm = _serviceProvider.GetRequiredService<OrganizationMemberDetailsViewModel>();
        vm.InitForUserProfile(acceptedMembership.OrganizationId, acceptedMembership.UserId);
        
        await vm.Load().ConfigureAwait(true);
        return vm;
    }
    
    /// <summary>
    /// Async void handlers let message delivery return immediately; exceptions from Load are raised
    /// on the synchronization context rather than to the sender.
    /// </summary>
    public async void Receive(OrganizationCreatedMessage message) => await Load();
    public async void Receive(OrganizationLeftMessage message) => await Load();
    public async void Receive(OrganizationJoinedMessage message) => await Load();
    public async void Receive(OrganizationDeletedMessage message) => await Load();

    public override void Dispose()
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);
        base.Dispose();
    }
}
