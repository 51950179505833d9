/*
 * Shows pending organization invitations and toggles an empty-state message when the bound
 * collection is null or has no items. When the collection raises change notifications, the card
 * listens for them, so adding or removing an invitation updates the message without rebinding.
 * Subscription follows both the property value and the load state. The property-change callback
 * moves the handler from the old collection to the new one, while Loaded and Unloaded attach and
 * detach it for the current collection. Accept and decline commands are plain bindable properties
 * with no logic here.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NorbeTo.Core.Organizations.Models;

namespace NorbeTo.UserControls.Organizations;

public partial class PendingInvitationsCard : UserControl
{
    public static readonly DependencyProperty InvitationsProperty =
        DependencyProperty.Register(nameof(Invitations), typeof(IReadOnlyCollection<OrganizationInvitationResponse>), 
            typeof(PendingInvitationsCard), new PropertyMetadata(null, OnInvitationsChanged));

    public static readonly DependencyProperty AcceptCommandProperty =
        DependencyProperty.Register(nameof(AcceptCommand), typeof(ICommand), typeof(PendingInvitationsCard));

    public static readonly DependencyProperty DeclineCommandProperty =
        DependencyProperty.Register(nameof(DeclineCommand), typeof(ICommand), typeof(PendingInvitationsCard));

    public IReadOnlyCollection<OrganizationInvitationResponse>? Invitations
    {
        get => (IReadOnlyCollection<OrganizationInvitationResponse>?)GetValue(InvitationsProperty);
        set => SetValue(InvitationsProperty, value);
    }

    public ICommand? AcceptCommand
    {
        get => (ICommand?)GetValue(AcceptCommandProperty);
        set => SetValue(AcceptCommandProperty, value);
    }

    public ICommand? DeclineCommand
    {
        get => (ICommand?)GetValue(DeclineCommandProperty);
        set => SetValue(DeclineCommandProperty, value);
    }

    public PendingInvitationsCard()
    {
        InitializeComponent();
        // The collection's handler is held only while loaded, so an unloaded card is not kept
        // alive by a collection that outlives it.
        Loaded += (_, _) =>
        {
            if (Invitations is INotifyCollectionChanged collection)
            {
                // Removing before adding keeps exactly one handler attached if Loaded fires more
                // than once.
                collection.CollectionChanged -= OnCollectionChanged;
                collection.CollectionChanged += OnCollectionChanged;
            }
            UpdateEmptyMessageVisibility();
        };
        Unloaded += (_, _) =>
        {
            if (Invitations is INotifyCollectionChanged collection)
                collection.CollectionChanged -= OnCollectionChanged;
        };
    }

    private static void OnInvitationsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var card = (PendingInvitationsCard)d;
        
        // Unsubscribe from old collection
        if (e.OldValue is INotifyCollectionChanged oldCollection)
            oldCollection.CollectionChanged -= card.OnCollectionChanged;
        
        // Subscribe to new collection
        if (card.IsLoaded && e.NewValue is INotifyCollectionChanged newCollection)
            newCollection.CollectionChanged += card.OnCollectionChanged;
        
        // Runs on every assignment, including null, so the message reflects the new value
        // immediately.
        card.UpdateEmptyMessageVisibility();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateEmptyMessageVisibility();
    }

    private void UpdateEmptyMessageVisibility()
    {
        // A null collection makes the lifted comparison false, so null and empty both show the
        // message.
        var hasInvitations = Invitations?.Count > 0;
        EmptyMessage.Visibility = hasInvitations ? Visibility.Collapsed : Visibility.Visible;
    }
}
