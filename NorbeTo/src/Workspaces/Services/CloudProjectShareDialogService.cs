/*
 * Shows a sharing dialog for a cloud project on the WPF UI thread and returns false when the view
 * model marks the project unavailable. ShowAsync refuses to start if the signed-in account is not
 * the owner. It then starts the view model's load and shows the dialog while that load runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using NorbeTo.Core.Projects.Cloud;
using NorbeTo.Core.Utils;
using NorbeTo.ViewModels.Projects;
using NorbeTo.Views.Pages.Projects;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.Workspaces.Services;

public sealed class CloudProjectShareDialogService : ICloudProjectShareDialogService
{
    private readonly IProjectCloudStorageService _cloudProjects;
    private readonly LinksService _links;
    private readonly IContentDialogService _contentDialogs;

    public CloudProjectShareDialogService(
        IProjectCloudStorageService cloudProjects,
        LinksService links,
        IContentDialogService contentDialogs)
    {
        _cloudProjects = cloudProjects;
        _links = links;
        _contentDialogs = contentDialogs;
    }

    public async Task<bool> ShowAsync(Guid projectId, string projectName, string ownerUserId)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
        {
            return await dispatcher.InvokeAsync(() =>
                ShowAsync(projectId, projectName, ownerUserId)).Task.Unwrap();
        }
        if (_cloudProjects.CurrentUserId != ownerUserId) throw new OperationCanceledException("The signed-in account changed.");

        var viewModel = new CloudProjectShareViewModel(
            _cloudProjects, _links, projectId, ownerUserId);
        var content = new CloudProjectShareView { DataContext = viewModel };
        var dialog = new ContentDialog
        {
            Title = projectName,
            TitleTemplate = (DataTemplate)content.FindResource("CloudProjectShareTitleTemplate"),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = content,
            DialogWidth = 520,
            DialogMaxWidth = 520,
            CloseButtonText = "OK",
            DefaultButton = ContentDialogButton.Close
        };
        // Cancelling Closing while IsBusy keeps the dialog open until the view model's current
        // operation finishes.
        dialog.Closing += (_, args) => args.Cancel = viewModel.IsBusy;
        // The load starts before the dialog is shown, so its results can fill the view while the
        // dialog is visible.
        var load = viewModel.LoadAsync();
        await _contentDialogs.ShowAsync(dialog, CancellationToken.None);
        // Awaiting the load after the dialog closes means any exception from it surfaces here, and
        // IsUnavailable is read only once loading has ended.
        await load;
        return !viewModel.IsUnavailable;
    }
}
