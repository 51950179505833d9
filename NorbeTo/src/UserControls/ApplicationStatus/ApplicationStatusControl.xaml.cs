/*
 * Code-behind for a user control whose constructor only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace NorbeTo.UserControls.ApplicationStatus;

public partial class ApplicationStatusControl : UserControl
{
    public ApplicationStatusControl()
    {
        InitializeComponent();
    }
}
