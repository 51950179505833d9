/*
 * Outcome of a save: not saved, saved, or conflict.
 */
namespace NorbeTo.Core.Projects.Cloud;

public enum SaveAttemptResult
{
    NotSaved,
    Saved,
    Conflict
}
