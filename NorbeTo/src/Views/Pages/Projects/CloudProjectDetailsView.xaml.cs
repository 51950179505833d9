using System.Windows.Controls;

namespace NorbeTo.Views.Pages.Projects;

/// <summary>
/// Content of the cloud project details dialog (name and folder); DataContext is a
/// CloudProjectDetailsViewModel.
/// </summary>
public partial class CloudProjectDetailsView : UserControl
{
    public CloudProjectDetailsView()
    {
        InitializeComponent();
    }
}
