using NodeEditor.ViewModels;

namespace NodeEditor.Wpf.Services;

/// <summary>
/// Node-to-node conversions that keep the node's id and ports.
/// </summary>
public interface INodeTransformationService
{
    MediaNodeViewModel ConvertToMediaNode(DummyMediaNodeViewModel node);
    MediaNodeViewModel ConvertToMediaNode(BitmapNodeViewModel node, string? imageUrl = null);
}
