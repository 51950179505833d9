/*
 * A WPF user control whose constructor only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NorbeTo.UserControls.Payments;

public partial class SubscriptionPlanOption : UserControl
{
    public SubscriptionPlanOption() => InitializeComponent();
}
