/*
 * Immutable records for a bridge target's status, a discovered instance, and the outcome of a
 * send, including the receiving process id when known.
 */
namespace NorbeTo.Core.Services.ModelExport;

public sealed record Model3dBridgeTargetStatus(
    string Id,
    string DisplayName,
    string IconPath,
    bool IsRunning,
    bool IsReady,
    bool CanSend);

public sealed record Model3dBridgeInstance(
    string Id,
    string DisplayName,
    string? Description = null,
    bool IsReady = true);

public sealed record Model3dBridgeSendResult(
    string TargetId,
    string DisplayName,
    int? TargetProcessId);
