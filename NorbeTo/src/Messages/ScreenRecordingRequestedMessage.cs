using CommunityToolkit.Mvvm.Messaging.Messages;
using NorbeTo.Core.Models.ScreenRecorder;

namespace NorbeTo.Messages;

/// <summary>
/// 通知請求開始擷取錄製螢幕或擷取畫面。
/// </summary>
/// <param name="mode">要啟動的螢幕擷取模式。</param>
internal sealed class ScreenRecordingRequestedMessage(ScreenCaptureMode mode)
    : ValueChangedMessage<ScreenCaptureMode>(mode);
