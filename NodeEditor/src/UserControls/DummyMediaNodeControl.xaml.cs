using NodeEditor.ViewModels;

namespace NodeEditor.UserControls;

/// <summary>
/// Hosts the node control that draws a placeholder (dummy) media node and passes its events on.
/// </summary>
public partial class DummyMediaNodeControl : NodeControlHostBase
{
    public DummyMediaNodeControl()
    {
        InitializeComponent();
        AttachNodeControl(NodeControl);
        NodeControl.ResizeCompleted += (_, e) => RaiseNodeResizeCompleted(e.Node);
    }
}
