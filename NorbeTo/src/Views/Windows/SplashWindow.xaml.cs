/*
 * A plain splash window with no logic of its own, exposing a settable service scope through
 * IAppWindow.
 */
using System.Windows;
using NorbeTo.Core;

namespace NorbeTo.Views.Windows;

public partial class SplashWindow : Window, IAppWindow
{
    public SplashWindow()
    {
        InitializeComponent();
    }

    public Microsoft.Extensions.DependencyInjection.IServiceScope ServiceScope { get; set; }
}
