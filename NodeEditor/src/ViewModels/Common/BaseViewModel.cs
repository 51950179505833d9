using CommunityToolkit.Mvvm.ComponentModel;

namespace NodeEditor.ViewModels.Common
{
    /// <summary>
    /// Base of the editor's view models: property change notification and SetProperty.
    /// </summary>
    public abstract class BaseViewModel : ObservableObject
    {
    }
}
