/*
 * Sends a snapshot of the 3D auto-save queue state, whose counts give the derived remaining count
 * and progress.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;

/// <summary>
/// 3D 自動存檔清單的狀態訊息（讓 UI 介面可提供 running/cancel 邏輯）。
/// </summary>
public sealed record Model3dSaveQueueStatus(
    bool IsRunning,
    bool IsCancelling,
    bool WasCancelled,
    int Total,
    int Processed)
{
    /// <summary>
    /// Not clamped, so it goes negative if Processed exceeds Total.
    /// </summary>
    public int Remaining => Total - Processed;
    /// <summary>
    /// Returns 0 when Total is 0 or less, which avoids division by zero; for example, 3 of 4 gives
    /// 0.75.
    /// </summary>
    public double Progress01 => Total <= 0 ? 0 : (double)Processed / Total;
}

public sealed class Model3dSaveQueueStatusChangedMessage(Model3dSaveQueueStatus value)
    : ValueChangedMessage<Model3dSaveQueueStatus>(value);
