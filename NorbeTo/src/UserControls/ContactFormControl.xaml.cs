using System.Windows.Controls;

namespace NorbeTo.UserControls
{
    /// <summary>
    /// Interaction logic for ContactFormControl.xaml
    /// </summary>
    public partial class ContactFormControl : UserControl
    {
        /// <summary>
        /// No logic here; the form is defined entirely in its XAML.
        /// </summary>
        public ContactFormControl()
        {
            InitializeComponent();
        }
    }
}
