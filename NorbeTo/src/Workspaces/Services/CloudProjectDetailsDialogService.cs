/*
 * Shows a modal dialog for editing a cloud project's name and folder, and returns the chosen
 * values, or null when the user cancels or the signed-in account no longer matches the owner.
 * ShowAsync moves itself onto the WPF UI thread, loads the existing folders from the cloud storage
 * service and passes them to a view model bound into a content dialog. The OK button's enabled
 * state follows the view model's CanSubmit through a binding.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using NorbeTo.Core.Projects.Cloud;
using NorbeTo.ViewModels.Projects;
using NorbeTo.Views.Pages.Projects;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.Workspaces.Services;

public sealed record CloudProjectDetails(string Name, string Folder);

public sealed class CloudProjectDetailsDialogService : ICloudProjectDetailsDialogService
{
    private readonly IProjectCloudStorageService _cloudProjects;
    private readonly IContentDialogService _contentDialogs;

    public CloudProjectDetailsDialogService(
        IProjectCloudStorageService cloudProjects,
        IContentDialogService contentDialogs)
    {
        _cloudProjects = cloudProjects;
        _contentDialogs = contentDialogs;
    }

    public async Task<CloudProjectDetails?> ShowAsync(
        string title, string name, string folder, string ownerUserId)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
        {
            // InvokeAsync of an async lambda yields a task of a task, so Unwrap flattens it to the
            // inner result.
            return await dispatcher.InvokeAsync(() => ShowAsync(title, name, folder, ownerUserId)).Task.Unwrap();
        }
        // The owner is checked before and after the folder load, because the account can change
        // while that call is awaited.
        if (_cloudProjects.CurrentUserId != ownerUserId) throw new OperationCanceledException("The signed-in account changed.");
        var folders = await _cloudProjects.ListFoldersAsync(CancellationToken.None);
        if (_cloudProjects.CurrentUserId != ownerUserId) throw new OperationCanceledException("The signed-in account changed.");

        var viewModel = new CloudProjectDetailsViewModel(name, folder,
            folders.Where(item => item.Folder != null).Select(item => item.Folder!));
        var content = new CloudProjectDetailsView { DataContext = viewModel };
        var dialog = new ContentDialog
        {
            Title = title,
            TitleTemplate = (DataTemplate)content.FindResource("CloudProjectDetailsTitleTemplate"),
            Content = content,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.SetBinding(ContentDialog.IsPrimaryButtonEnabledProperty,
            new Binding(nameof(CloudProjectDetailsViewModel.CanSubmit)) { Source = viewModel });

        var result = await _contentDialogs.ShowAsync(dialog, CancellationToken.None);
        // CanSubmit and the owner are checked again after the dialog closes, since either can
        // change while it is open; the returned name has surrounding whitespace trimmed.
        return result == ContentDialogResult.Primary && viewModel.CanSubmit
            && _cloudProjects.CurrentUserId == ownerUserId
            ? new CloudProjectDetails(viewModel.Name.Trim(), viewModel.Folder)
            : null;
    }
}
