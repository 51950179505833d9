/*
 * A message that asks for the 3D auto-save queue to be cancelled; its bool value defaults to true.
 */
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace NorbeTo.Messages;

/// <summary>
/// 3D 自動存檔清單：請求取消目前佇列（使用者主動停止）。
/// </summary>
public sealed class Model3dSaveQueueCancelRequestedMessage : ValueChangedMessage<bool>
{
    public Model3dSaveQueueCancelRequestedMessage(bool value = true) : base(value)
    {
    }
}
