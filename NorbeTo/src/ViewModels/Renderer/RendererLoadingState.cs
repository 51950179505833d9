/*
 * Counts overlapping loading operations so IsLoading stays true until every begun one has ended.
 * Each BeginLoading returns a scope whose Dispose decrements once, notifying IsLoading changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorbeTo.ViewModels.Renderer;

public class RendererLoadingState : ObservableObject
{
    private int _loadingCount;

    public bool IsLoading => _loadingCount > 0;

    public IDisposable BeginLoading()
    {
        _loadingCount++;
        OnPropertyChanged(nameof(IsLoading));
        return new LoadingScope(this);
    }

    private void EndLoading()
    {
        // Keeps the count from going negative, so IsLoading cannot become stuck false after extra
        // ends.
        if (_loadingCount == 0)
        {
            return;
        }

        _loadingCount--;
        OnPropertyChanged(nameof(IsLoading));
    }

    private sealed class LoadingScope : IDisposable
    {
        private readonly RendererLoadingState _loadingState;
        private bool _disposed;

        public LoadingScope(RendererLoadingState loadingState)
        {
            _loadingState = loadingState;
        }

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so one scope never ends two loads.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _loadingState.EndLoading();
        }
    }
}
