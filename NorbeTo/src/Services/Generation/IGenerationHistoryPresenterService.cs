/*
 * Attach and Detach bracket an observable workflow-item collection, and Update handles one item in
 * it.
 */
using NorbeTo.Core.ImageGeneration.Dto;
using System.Collections.ObjectModel;

namespace NorbeTo.Services.Generation;

public interface IGenerationHistoryPresenterService
{
    void Attach(ObservableCollection<InferenceWorkflowItem> items);

    void Detach(ObservableCollection<InferenceWorkflowItem> items);

    void Update(InferenceWorkflowItem item);
}
