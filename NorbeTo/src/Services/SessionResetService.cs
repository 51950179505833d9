/*
 * Resets the session by deleting every editor node, ignoring any exception thrown.
 */
using NodeEditor.Api;

namespace NorbeTo.Services;

public class SessionResetService : ISessionResetService
{
    public void Reset()
    {
        try
        {
            EditorApi.Instance.DeleteAllNodes();
        }
        catch
        {
        }
    }
}
