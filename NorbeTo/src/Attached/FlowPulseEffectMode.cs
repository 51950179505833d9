namespace NorbeTo.Attached;

/// <summary>
/// Controls how <see cref="FlowPulseAssist"/> visualizes storyboard activity.
/// </summary>
public enum FlowPulseEffectMode
{
    /// <summary>
    /// Runs a perpendicular animated border segment around the element.
    /// </summary>
    Spin,

    /// <summary>
    /// Runs a perpendicular segment inside the element and fades it between rounded clip corners.
    /// </summary>
    Pulse
}
