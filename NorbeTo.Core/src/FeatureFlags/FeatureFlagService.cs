/*
 * Holds the current boolean feature flags and exposes one of them as a bindable property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core.Realtime.Messages;

namespace NorbeTo.Core.FeatureFlags;

public partial class FeatureFlagService : ObservableObject
{
    private Dictionary<string, bool> _flags = new();

    [ObservableProperty]
    private bool _engineOffers;

    public bool IsEnabled(string flagName) => _flags.TryGetValue(flagName, out var v) && v;

    public void Update(Dictionary<string, bool> flags)
    {
        // The dictionary is replaced, not merged, so flags missing from the new set read as false.
        // EngineOffers is set before the message goes out, so receivers see the new value.
        _flags = flags;
        EngineOffers = IsEnabled("EngineOffers");
        WeakReferenceMessenger.Default.Send(new FeatureFlagsChangedMessage(flags));
    }
}
