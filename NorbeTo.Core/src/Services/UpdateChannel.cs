/*
 * Update channels, with values fixed at 0 and 1.
 */
namespace NorbeTo.Core.Services;

public enum UpdateChannel
{
    Stable = 0,
    Beta = 1
}
