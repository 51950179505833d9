using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Core.Payments;

/// <summary>
/// The customer's credit balance changed on the server; Value is the new balance.
/// </summary>
public sealed class CreditsBalanceUpdatedMessage(decimal balance) : ValueChangedMessage<decimal>(balance);

/// <summary>
/// Asks the holders of the customer to load it again from the server.
/// </summary>
public sealed class RefreshAccountCustomerInfoMessage;
