/*
 * Two-state flag marking an engine as usable or locked.
 */
namespace NorbeTo.Core.ClientConfiguration.Enums;

public enum EngineAccess
{
    Available,
    Locked
}
