/*
 * Byte codes sent first on the pipe to identify each request.
 */
namespace NorbeTo.Revit.Common
{
    public enum OperationType
    {
        ImportPromptImage = 0,
        InstantRenderRequest = 2,
        RecordEntireWindow = 3
    }

    public enum PluginType
    {
        Revit = 1
    }
}
