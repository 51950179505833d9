/*
 * Single Reset call for the session.
 */
namespace NorbeTo.Services;

public interface ISessionResetService
{
    void Reset();
}
