/*
 * Names of realtime messages as strings, most equal to their own field names through nameof.
 */
using System.Text.Json;

namespace NorbeTo.Domain;

public static class RealtimeMessages
{    
    /// <summary>
    /// The only const here, so it is the only one usable where a compile-time constant is required,
    /// such as an attribute argument.
    /// </summary>
    public const string SignOutRequested = nameof(SignOutRequested);
    public readonly static string PredictionUpdated = nameof(PredictionUpdated);    
    public readonly static string RefreshAccountCustomerInfo = nameof(RefreshAccountCustomerInfo);    
    public readonly static string CreditsBalanceUpdated = nameof(CreditsBalanceUpdated);        
    /// <summary>
    /// Differs from its field name: the value is MediaDeletedFromServer.
    /// </summary>
    public readonly static string MediaDeleted = "MediaDeletedFromServer";    
    public readonly static string MediaUpdated = nameof(MediaUpdated);        
    public readonly static string FeatureFlagsChanged = nameof(FeatureFlagsChanged);    
    public readonly static string FeatureFlagsInvalidated = nameof(FeatureFlagsInvalidated);
}
