namespace NorbeTo.Core.Authentication;

/// <summary>
/// Fired when the authenticated session must end because its account ownership
/// has become uncertain. Any logged-in context may receive this message.
/// </summary>
public sealed class SignOutRequestedMessage;
