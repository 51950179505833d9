/*
 * Checks whether the system attribute is set, and removes it.
 */
namespace NorbeTo.Core.SystemInfo;

public interface ILocalAppDataAttributeService
{
    bool IsSystemAttribute();

    void RemoveSystemAttribute();
}
