/*
 * Holds the customer record fetched from the payment service for the views and keeps it current.
 * Load fetches it once, and two messenger messages either fetch it again or patch the credits
 * balance in place, with each update run on the UI dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core.Payments;
using NorbeTo.Core.Payments.Customers;
using NorbeTo.Extensions;
using System.Windows;

namespace NorbeTo.ViewModels;

public partial class SharedViewModel : ViewModelBase, 
    IRecipient<RefreshAccountCustomerInfoMessage>,
    IRecipient<CreditsBalanceUpdatedMessage>
{
    private readonly IPaymentService _paymentService;
    [ObservableProperty] private bool _isLoaded;
    [ObservableProperty] private CustomerDto? _customer;

    public SharedViewModel(IPaymentService paymentService)
    {
        _paymentService = paymentService;
        WeakReferenceMessenger.Default.RegisterAll(this);
    }

    public async Task Load()
    {
        if (IsLoaded)
        {
            return;
        }

        await RefreshCustomerInfo();
        // This is set even when the fetch failed, because RefreshCustomerInfo reports errors
        // through a notification rather than throwing.
        IsLoaded = true;
    }
    
    public async Task RefreshCustomerInfo()
    {
        // The service call runs on the thread pool with the shared token, so Close cancels it.
        var result = await Task.Run(async () => 
            await _paymentService.GetCustomer(CancellationTokenSource.Token));

        if (!result.Succeeded)
        {
            result.SendErrorNotificationMessage();
            return;
        }
        
        Customer = result.Value!;
    }

    public void Receive(RefreshAccountCustomerInfoMessage message)
    {
        Application.Current.Dispatcher.Invoke(async () => await RefreshCustomerInfo());
    }

    public void Receive(CreditsBalanceUpdatedMessage message)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (Customer is not null)
            {
                Customer.CreditsBalance = message.Value;
                // The same Customer instance is changed in place, so its generated setter raises
                // nothing; this call notifies bindings.
                OnPropertyChanged(nameof(Customer));
            }
        });
    }

    public override void Dispose()
    {
        WeakReferenceMessenger.Default.UnregisterAll(this);

        base.Dispose();
    }
}
