using System.Windows.Controls;

namespace NorbeTo.Views.Pages.Projects;

/// <summary>
/// Content of the cloud project share dialog (link access and link); DataContext is a
/// CloudProjectShareViewModel.
/// </summary>
public partial class CloudProjectShareView : UserControl
{
    public CloudProjectShareView()
    {
        InitializeComponent();
    }
}
