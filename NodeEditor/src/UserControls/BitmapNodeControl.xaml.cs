using NodeEditor.ViewModels;

namespace NodeEditor.UserControls;

/// <summary>
/// Hosts the node control that draws a bitmap node and passes its events on.
/// </summary>
public partial class BitmapNodeControl : NodeControlHostBase
{
    public BitmapNodeControl()
    {
        InitializeComponent();
        AttachNodeControl(NodeControl);
        NodeControl.ResizeCompleted += (_, e) => RaiseNodeResizeCompleted(e.Node);
    }
}
