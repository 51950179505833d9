/*
 * Holds the address a web window shows. ReceiveParameter requires a string, throwing
 * ArgumentException otherwise, and falls back to about:blank for blank input, while CloseCommand
 * closes the window passed to it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace NorbeTo.ViewModels;

public partial class WebWindowViewModel : ObservableObject, IParameterReceiver
{
    [ObservableProperty] private string _url = "about:blank";

    public void ReceiveParameter(object parameter)
    {
        if (parameter is not string urlParameter)
        {
            throw new ArgumentException("Parameter must be a string url", nameof(parameter));
        }

        Url = string.IsNullOrWhiteSpace(urlParameter) ? "about:blank" : urlParameter;
    }

    [RelayCommand]
    private void Close(Window window) => window.Close();
}
