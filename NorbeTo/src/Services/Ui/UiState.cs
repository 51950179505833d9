using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.Services.Ui
{
    public partial class UiState : ObservableObject
    {
        /// <summary>
        /// Starts visible; the generator creates the IsWebViewVisible property.
        /// </summary>
        [ObservableProperty]
        private bool _isWebViewVisible = true;
    }
}
