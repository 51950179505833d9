/*
 * Provides editor commands for group nodes: wrapping the selected nodes in a new group, recoloring
 * a group together with the nodes touching it, and toggling whether its children move with it. The
 * RelayCommand attributes turn the methods into bindable commands. ExecuteGroupNodeAction routes a
 * request to the color or movement handler by its action id. All editor work goes through the
 * shared EditorApi.Instance.
 */
using CommunityToolkit.Mvvm.Input;
using NodeEditor.Api;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Models;
using NorbeTo.UserControls;
using NorbeTo.ViewModels;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace NorbeTo.Services.Nodes;

public partial class GroupNodeService : ViewModelBase
{
    public GroupNodeService()
    {
    }

    /// <summary>
    /// The ids that ExecuteGroupNodeAction matches; a request with any other id does nothing.
    /// </summary>
    private static class GroupNodeActionIds
    {
        public const string ChangeColor = "ChangeColor";
        public const string ToggleChildrenMovement = "ToggleChildrenMovement";
    }
    
    [RelayCommand]
    public async Task AddGroupNode()
    {
        var editor = EditorApi.Instance;
        
        // Existing groups are filtered out, so a new group only wraps ordinary nodes.
        var selectedNodes = editor.Nodes
            .Where(b => b.IsSelected && b is not GroupNodeViewModel)
            .ToList();
        
        // The ids are captured before the new group is added, so the group itself is never in this
        // list.
        var selectedNodeIds = selectedNodes
            .Select(c => c.Id)
            .ToList();

        var groupNode = await editor.CreateGroupNodeAsync(
            name: "Group", 
            info: "You can edit this text", 
            subname: string.Empty,
            width: 1000,
            height: 1000
        );

        await editor.AddNodeAsync(groupNode);
        
        // With nothing selected, the group keeps its 1000 by 1000 size and is not selected.
        if (selectedNodeIds.Count > 0)
        {
            await editor.FitGroupToNodesAsync(selectedNodeIds, groupNode.Id);

            editor.DeselectAll();
            groupNode.IsSelected = true;
        }

        // Zooming is queued at ContextIdle priority. It passes null when nodes were fitted and a
        // fixed 0.4 otherwise.
        Application.Current.Dispatcher.Invoke(() =>
        {
            editor.ZoomToNode(groupNode.Id, selectedNodeIds.Count > 0 ? null : 0.4);
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
    
    [RelayCommand]
    public async Task ChangeNodeColor(GroupNodeViewModel node)
    {
        var placementTarget = Application.Current.MainWindow;
        System.ArgumentNullException.ThrowIfNull(placementTarget);

        var selectedColor = await NodeColorPickerPopup.ShowAtMouseAsync(placementTarget);
        // A null or blank result leaves every color unchanged.
        if (string.IsNullOrWhiteSpace(selectedColor))
        {
            return;
        }

        var colorBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(selectedColor));
        // Freezing makes the brush immutable, so one instance is shared by the group and every
        // touching node.
        colorBrush.Freeze();
        node.Color = colorBrush;

        var touchingNodes = EditorApi.Instance.GetTouchingNodes(node.Id);

        foreach (var touchingNode in touchingNodes)
        {
            touchingNode.Color = colorBrush;
        }
    }
    
    [RelayCommand]
    public void ToggleChildrenMovement(GroupNodeViewModel node)
    {
        node.MoveChildrenWithGroup = !node.MoveChildrenWithGroup;
    }
    
    [RelayCommand]
    public async Task ExecuteGroupNodeAction(NodeActionRequest? request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.ActionId))
        {
            return;
        }

        switch (request.ActionId)
        {
            case GroupNodeActionIds.ChangeColor:
                // The cast throws InvalidCastException if request.Node is not a
                // GroupNodeViewModel.
                await ChangeNodeColor((GroupNodeViewModel)request.Node);
                break;

            case GroupNodeActionIds.ToggleChildrenMovement:
                ToggleChildrenMovement((GroupNodeViewModel)request.Node);
                break;
        }
    }
}
