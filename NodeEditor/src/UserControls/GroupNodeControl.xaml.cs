using NodeEditor.ViewModels;

namespace NodeEditor.UserControls;

/// <summary>
/// Hosts the node control that draws a group node and passes its events on.
/// </summary>
public partial class GroupNodeControl : NodeControlHostBase
{
    public GroupNodeControl()
    {
        InitializeComponent();
        AttachNodeControl(NodeControl);
        NodeControl.ResizeCompleted += (_, e) => RaiseNodeResizeCompleted(e.Node);
    }
}
