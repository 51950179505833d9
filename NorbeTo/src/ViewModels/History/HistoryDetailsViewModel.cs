/*
 * Backs a detail view of one past generation held in InferenceWorkflowItem. Derived properties
 * format its date, arguments and share link from that item. Relay commands copy values to the
 * clipboard, save media or open it full screen, and hand media to the renderer page by message.
 * Another command deletes the record on the server after the user confirms. Each command returns
 * quietly when the value it needs is missing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Configuration;
using NorbeTo.Core;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Utils;
using NorbeTo.Messages;
using NorbeTo.Services;
using NorbeTo.Services.Files;
using NorbeTo.Views.Pages;
using NorbeTo.Views.Pages.History;
using NorbeTo.Views.Windows;
using System.Text.Json;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace NorbeTo.ViewModels.History;

public partial class HistoryDetailsViewModel : ObservableObject
{
	private readonly ISnackbarService _snackbarService;
	private readonly INavigationService _navigationService;
	private readonly IContentDialogManager _dialogManager;
	private readonly IFilesSaver _filesSaver;
	private readonly ServerHttpClient _serverHttpClient;
	private readonly LinksService _linksService;

	public HistoryDetailsViewModel(
		ISnackbarService snackbarService,
		INavigationService navigationService,
		IContentDialogManager dialogManager,
		IFilesSaver filesSaver,
		LinksService linksService,
		ServerHttpClient serverHttpClient)
	{
		_snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
		_navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
		_dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
		_filesSaver = filesSaver ?? throw new ArgumentNullException(nameof(filesSaver));
		_linksService = linksService ?? throw new ArgumentNullException(nameof(linksService));
		_serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
	}

	/// <summary>
	/// The generated InferenceWorkflowItem property raises change notifications for the four
	/// derived properties, so their bindings refresh whenever a new item is assigned.
	/// </summary>
	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(ArgsJson))]
	[NotifyPropertyChangedFor(nameof(CreatedAtText))]
	[NotifyPropertyChangedFor(nameof(IsSourcePreviewVisible))]
	[NotifyPropertyChangedFor(nameof(ResultShareUrl))]
	private InferenceWorkflowItem _inferenceWorkflowItem;


	/// <summary>
	/// Formats with a 24-hour clock and no time zone conversion, and gives an empty string when no
	/// item is set.
	/// </summary>
	public string CreatedAtText => InferenceWorkflowItem != null
	   ? InferenceWorkflowItem.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss")
	   : string.Empty;

	public string ArgsJson
	{
		get
		{
			// A missing or empty Args map yields "{}", so the copy command still puts valid JSON
			// on the clipboard.
			if (InferenceWorkflowItem?.Args == null || InferenceWorkflowItem.Args.Count == 0)
			{
				return "{}";
			}

			try
			{
				var options = new JsonSerializerOptions
				{
					WriteIndented = true
				};

				// The JSON is built again, indented, on every read of the property.
				return JsonSerializer.Serialize(InferenceWorkflowItem.Args, options);
			}
			catch
			{
				// Any serialization failure is turned into a fixed JSON error object rather than
				// an exception thrown during binding.
				return "{ \"error\": \"Cannot serialize Args\" }";
			}
		}
	}

	/// <summary>
	/// Whitespace-only URLs count as absent.
	/// </summary>
	public bool IsSourcePreviewVisible => !string.IsNullOrWhiteSpace(InferenceWorkflowItem?.InputFileUrl);

	public string? ResultShareUrl => InferenceWorkflowItem != null
		? _linksService.GetWorldShareUrl(InferenceWorkflowItem.OutputFileUrl, InferenceWorkflowItem.MediaKind)
		: null;

	[RelayCommand]
	public void CopyArgs()
	{
		try
		{
			// If the clipboard call throws, the catch below swallows it and no toast appears.
			Clipboard.SetText(ArgsJson ?? "{}");
			_snackbarService.Success("Success", "Args JSON copied to clipboard");
		}
		catch
		{
		}
	}

	[RelayCommand]
	public void CopyPrompt()
	{
		if (InferenceWorkflowItem?.Prompt == null)
		{
			return;
		}

		CopyToClipboard(InferenceWorkflowItem.Prompt, "Prompt text is copied to your clipboard");
	}

	[RelayCommand]
	public void CopyGenerationId()
	{
		if (InferenceWorkflowItem == null)
		{
			return;
		}

		CopyToClipboard(InferenceWorkflowItem.InferenceAttemptId.ToString(), "Image Generation ID is copied to your clipboard");
	}

	[RelayCommand]
	public async Task SaveResultMedia(string? mediaUrl)
	{
		if (string.IsNullOrWhiteSpace(mediaUrl))
		{
			return;
		}

		await _filesSaver.SaveMedia(mediaUrl);
	}

	/// <summary>
	/// Unlike CopyArgs, this helper lets clipboard exceptions reach the calling command.
	/// </summary>
	private void CopyToClipboard(string text, string toastMessage)
	{
		Clipboard.SetText(text);
		_snackbarService.Success("Success", toastMessage);
	}

	[RelayCommand]
	public async Task UseMedia(InferenceWorkflowItem? item)
	{
		// Only the output media id is used here; a URL alone is not enough.
		if (item?.OutputMediaId == null)
		{
			return;
		}
		// Navigation comes before the send, and WeakReferenceMessenger delivers only to recipients
		// registered at send time.
		_navigationService.Navigate(typeof(RendererPage));
		CommunityToolkit.Mvvm.Messaging.IMessengerExtensions.Send(CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default, new UseMediaRequestedMessage(item.OutputMediaId.Value));
		// Keeps the method awaitable although nothing in it is asynchronous.
		await Task.CompletedTask;
	}

	[RelayCommand]
	public async Task UseInputMedia(InferenceWorkflowItem? item)
	{
		if (item?.InputMediaId == null)
		{
			return;
		}
		_navigationService.Navigate(typeof(RendererPage));
		CommunityToolkit.Mvvm.Messaging.IMessengerExtensions.Send(CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default, new UseMediaRequestedMessage(item.InputMediaId.Value));
		await Task.CompletedTask;
	}

	[RelayCommand]
	public void OpenFullscreen(string? mediaUrl)
	{
		if (string.IsNullOrWhiteSpace(mediaUrl))
		{
			return;
		}
		// BeginInvoke queues the window on the UI dispatcher and returns at once, and any failure
		// while showing it is swallowed.
		Application.Current
			.Dispatcher
			.BeginInvoke(() =>
			{
				try
				{
					new FullScreenImageWindow
					{
						Owner = Application.Current.MainWindow,
						LocalPath = mediaUrl,
						WindowStartupLocation = WindowStartupLocation.CenterScreen,
						Topmost = true
					}.Show();
				}
				catch { }
			});
	}

	[RelayCommand]
	public async Task DeleteInferenceMedia()
	{

		if (InferenceWorkflowItem == null)
		{
			return;
		}

		// The id is captured before any await, so changing the item while the dialog is open does
		// not change what gets deleted.
		var id = InferenceWorkflowItem.InferenceAttemptId;
		if (id == Guid.Empty)
		{
			return;
		}

		// The default button is Close, so pressing Enter cancels rather than deletes.
		var result = await _dialogManager.ShowAsync(
			DialogKey.ConfirmationWithIcon,
			new ContentDialogManager.ConfirmationWithIconData(
				
				Title: "Delete data",
				Message: "This action cannot be undone. It will permanently delete input/output files and remove the prompt from the cloud.",
				PrimaryText: "Delete",
				CloseText: "Cancel",
				Symbol: SymbolRegular.Delete24,
				DefaultButton: ContentDialogButton.Close));
		// Cancelling or dismissing the dialog gives a non-Primary result, and nothing is deleted.
		if (result != ContentDialogResult.Primary)
		{
			return;
		}

		// The HTTP call runs on a thread-pool thread, and the await then resumes on the calling
		// context before the snackbar is used.
		var deleteResult = await Task.Run(async () =>
		{
			return await _serverHttpClient.DeleteInference(id);
		});

		// On failure the view stays on this page and shows the server's error text, or a fallback
		// message when none is given.
		if (!deleteResult.Succeeded)
		{
			_snackbarService.Error("Error", deleteResult.Error ?? "Cannot delete inference.");
			return;
		}

		// On success the history list is asked to reload, then the view returns to the history
		// page and confirms.
		CommunityToolkit.Mvvm.Messaging.IMessengerExtensions.Send(CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default, new HistoryReloadRequestedMessage());
		_navigationService.Navigate(typeof(HistoryPage));
		_snackbarService.Success("Success", "Generation data permanently deleted.");
	}
}
