/*
 * Base for view models that own a cancellation source. Derived classes pass its token to async
 * work, Close cancels it, and Dispose releases it, while IsDesignMode checks the WPF designer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;
using System.Windows;

namespace NorbeTo.ViewModels;

public abstract partial class ViewModelBase : ObservableObject, IDisposable
{
    protected CancellationTokenSource CancellationTokenSource;
    protected bool IsDesignMode => DesignerProperties.GetIsInDesignMode(new DependencyObject());

    protected ViewModelBase()
    {
        CancellationTokenSource = new CancellationTokenSource();
    }

    public virtual void Close()
    {
        CancellationTokenSource.Cancel();
    }

    public virtual void Dispose()
    {
        CancellationTokenSource?.Dispose();
    }
}
