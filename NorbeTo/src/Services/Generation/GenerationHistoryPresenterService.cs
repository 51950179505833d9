/*
 * Keeps a reference to one attached observable list of generation history items and swaps in
 * updated items whose inference attempt id matches an entry already in the list. Attach must run
 * before Update has any effect. Replacement happens on the WPF dispatcher thread. Items with no
 * matching entry are dropped, not appended.
 */
using System.Collections.ObjectModel;
using System.Windows;
using NorbeTo.Core.ImageGeneration.Dto;

namespace NorbeTo.Services.Generation;

/// <inheritdoc cref="IGenerationHistoryPresenterService"/>
public sealed class GenerationHistoryPresenterService : IGenerationHistoryPresenterService
{
    private ObservableCollection<InferenceWorkflowItem>? _items;

    /// <inheritdoc cref="IGenerationHistoryPresenterService.Attach"/>
    public void Attach(ObservableCollection<InferenceWorkflowItem> items)
    {
        _items = items ?? throw new ArgumentNullException(nameof(items));
    }

    /// <inheritdoc cref="IGenerationHistoryPresenterService.Detach"/>
    public void Detach(ObservableCollection<InferenceWorkflowItem> items)
    {
        // Only the currently attached list is cleared, so a late Detach for an older list cannot
        // cut off a newer one that was attached after it.
        if (ReferenceEquals(_items, items))
            _items = null;
    }

    /// <inheritdoc cref="IGenerationHistoryPresenterService.Update"/>
    public void Update(InferenceWorkflowItem item)
    {
        if (item == null || _items == null) 
            return;

        Application.Current.Dispatcher.Invoke(() =>
        {
            // Checked again inside the dispatcher call because Detach may run between the outer
            // check and this delegate.
            if (_items == null) 
                return;

            var index = FindIndex(_items, item.InferenceAttemptId);
            if (index < 0) 
                return;

            _items[index] = item;
        });
    }

    private static int FindIndex(ObservableCollection<InferenceWorkflowItem> items, Guid inferenceAttemptId)
    {
        for (var i = 0; i < items.Count; i++)
        {
            if (items[i].InferenceAttemptId == inferenceAttemptId)
                return i;
        }

        return -1;
    }
}
