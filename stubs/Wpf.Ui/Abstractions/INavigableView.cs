// Stand-in for WPF-UI 4.x (not served here): a page that exposes its view model.
namespace Wpf.Ui.Abstractions.Controls;

public interface INavigableView<out T>
{
    T ViewModel { get; }
}
