using NodeEditor.ViewModels;

namespace NodeEditor.UserControls;

/// <summary>
/// Hosts the node control that draws a media node and passes its events on.
/// </summary>
public partial class MediaNodeControl : NodeControlHostBase
{
    public MediaNodeControl()
    {
        InitializeComponent();
        AttachNodeControl(NodeControl);
        NodeControl.ResizeCompleted += (_, e) => RaiseNodeResizeCompleted(e.Node);
    }
}
