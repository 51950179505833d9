/*
 * Operation kinds with explicit integer values, numbered from 0.
 */
namespace NorbeTo.Pipes.Enums;

public enum OperationType
{
    ImportPromptImage = 0,
    OpenProjectFile = 1,
    InstantRenderRequest = 2,
    RecordEntireWindow = 3,
    ProtocolActivation = 4
}
