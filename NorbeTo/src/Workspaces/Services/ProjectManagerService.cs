/*
 * Saves and loads the node editor's workspace project. Saving goes to encrypted JSON files or to
 * the server. Loading comes from file paths, application resources or the server, and can replace
 * or merge into the current graph. Every save and load first asks about unsaved drawings, and
 * loads also ask about unsaved project changes. Loads then offer open-or-merge, read, decrypt and
 * deserialize, run legacy conversion, navigate to the renderer page, and apply the project inside
 * a progress window. That window also fetches the server status of generation nodes still marked
 * as processing. Two fields hold the shared state, the dirty flag and the current path, and each
 * change to them is sent to the window title through the messenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Win32;
using NorbeTo.Core;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Projects;
using NorbeTo.Core.Services;
using NorbeTo.Core.Text.Utilities;
using NorbeTo.Core.Workspaces;
using NorbeTo.Domain.ImageGeneration;
using NorbeTo.Helpers.Linq;
using NorbeTo.Messages;
using NorbeTo.Pipes.Messages;
using NorbeTo.Services;
using NorbeTo.Services.Generation;
using NorbeTo.UserControls.Painter.Application;
using NorbeTo.Views.Pages;
using NorbeTo.Workspaces.Legacy;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Resources;
using Wpf.Ui;
using Wpf.Ui.Controls;
using NEApi = NodeEditor.Api.EditorApi;
using FileDialog = System.Windows.Forms.FileDialog;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace NorbeTo.Workspaces.Services;

public sealed class ProjectManagerService : IProjectManagerService {
	readonly ServerHttpClient _serverHttpClient;
	readonly ApplicationUpdateManager _applicationUpdateManager;
	readonly IContentDialogManager _dialogManager;
	readonly IDataCryptoService _dataCryptoService;
	readonly IRecentProjectsService _recentProjectsService;
	readonly INavigationService _navigationService;
	readonly IProgressWindowService _progressWindowService;
	readonly IGenerationNodePresenterService _generationNodePresenterService;

	/// <summary>
	/// Dirty flag, changed only through MarkUnsaved so the title message is sent only when the
	/// value changes.
	/// </summary>
	bool _isUnsaved { get; set; }
	/// <summary>
	/// Null means no current project, so loads skip the open-or-merge prompt. SetCurrentProject
	/// stores a project name here as well. Save writes in place only when File.Exists finds a file
	/// at this value; otherwise it falls back to the Save As dialog.
	/// </summary>
	string? _currentProjectFilePath { get; set; }

	public ProjectManagerService(
		ServerHttpClient serverHttpClient,
		ApplicationUpdateManager applicationUpdateManager,
		IContentDialogManager dialogManager,
		IDataCryptoService dataCrypto,
		IRecentProjectsService recentProjectsService,
		INavigationService navigationService,
		IProgressWindowService progressWindowService,
		IGenerationNodePresenterService generationNodePresenterService
	) {
		_serverHttpClient = serverHttpClient ?? throw new ArgumentNullException(nameof(serverHttpClient));
		_applicationUpdateManager = applicationUpdateManager ?? throw new ArgumentNullException(nameof(applicationUpdateManager));
		_dialogManager = dialogManager ?? throw new ArgumentNullException(nameof(dialogManager));
		_dataCryptoService = dataCrypto ?? throw new ArgumentNullException(nameof(dataCrypto));
		_recentProjectsService = recentProjectsService ?? throw new ArgumentNullException(nameof(recentProjectsService));
		_navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
		_progressWindowService = progressWindowService ?? throw new ArgumentNullException(nameof(progressWindowService));
		_generationNodePresenterService = generationNodePresenterService ?? throw new ArgumentNullException(nameof(generationNodePresenterService));

		// Opens workspaces that arrive over the pipe. Blank paths are ignored, and the load runs
		// fire-and-forget with no cancellation.
		WeakReferenceMessenger.Default.Register<PipeOpenWorkspaceMessage>(this, (_, message) => {
			var path = message.Value;
			if (string.IsNullOrWhiteSpace(path)) {
				return;
			}
			_ = LoadFromPath(path, CancellationToken.None);
		});
	}

	/// <summary>
	/// Clears the dirty flag and the title name, and nulls the path so the next load replaces the
	/// graph without asking about merging.
	/// </summary>
	public void ResetProject() {
		MarkUnsaved(false);
		WeakReferenceMessenger.Default.Send(new AppTitleProjectName(null));
		_currentProjectFilePath = null;
	}

	public void SetCurrentProject(string? projectName) {
		WeakReferenceMessenger.Default.Send(new AppTitleProjectName(projectName));
		_currentProjectFilePath = projectName;
	}

	/// <summary>
	/// Repeating the current value sends no message.
	/// </summary>
	public void MarkUnsaved(bool isUnsaved) {
		if (_isUnsaved == isUnsaved) {
			return;
		}

		_isUnsaved = isUnsaved;
		WeakReferenceMessenger.Default.Send(new AppTitleProjectIsUnsaved(isUnsaved));
	}

	/// <summary>
	/// Saves under the given server id without touching the local path. If the drawings prompt is
	/// declined, it returns without saving or clearing the dirty flag.
	/// </summary>
	public async Task SaveToServerWorkspace(Guid projectId, string name, CancellationToken ct) {
		if (!await ConfirmDiscardUnsavedDrawingsAsync()) {
			return;
		}

		var nodeEditor = NEApi.Instance;
		var project = ProjectMapper.FromClient(nodeEditor, projectId, name, _applicationUpdateManager.Version);
		await _serverHttpClient.SaveWorkspaceProject(project, ct);
		MarkUnsaved(false);
	}

	public async Task Save() {
		await SaveCurrentProjectAsync();
	}

	/// <summary>
	/// Returns false when the user declines the drawings prompt or closes the dialog, which lets
	/// UnsavedInfo abort the caller's action.
	/// </summary>
	private async Task<bool> SaveCurrentProjectAsync() {
		if (!await ConfirmDiscardUnsavedDrawingsAsync()) {
			return false;
		}

		// File.Exists returns false for null, so a project that was never saved goes to Save As.
		if (File.Exists(_currentProjectFilePath)) {
			await SaveToFile(_currentProjectFilePath);
			return true;
		}

		return await SaveAsFileAsync();
	}

	public async Task SaveAs() {
		await SaveAsCoreAsync();
	}

	private async Task<bool> SaveAsCoreAsync() {
		if (!await ConfirmDiscardUnsavedDrawingsAsync()) {
			return false;
		}

		return await SaveAsFileAsync();
	}

	private async Task<bool> SaveAsFileAsync() {
		// The default name uses dashes and an underscore instead of slashes and colons, which are
		// not allowed in Windows file names.
		using var saveFileDialog = new SaveFileDialog {
			AddExtension = true,
			DefaultExt = ".vm",
			Filter = $"RalroVel Project (*.vm)|*.vm",
			FileName = "My Project - " + DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss"),
			OverwritePrompt = true
		};

		if (saveFileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) {
			return false;
		}

		await SaveToFile(saveFileDialog.FileName);
		return true;
	}

	/// <summary>
	/// The project name is the file name including its extension, and the id is Guid.Empty because
	/// local files have no server id. The recent list, title, path and dirty flag are updated only
	/// after the write finishes, so a failed write leaves them unchanged.
	/// </summary>
	private async Task SaveToFile(string filePath) {
		var nodeEditor = NEApi.Instance;

		string projectName = Path.GetFileName(filePath);
		var project = ProjectMapper.FromClient(nodeEditor, Guid.Empty, projectName, _applicationUpdateManager.Version);

		var json = JsonSerializer.Serialize(project);
		var persistedContent = _dataCryptoService.Encrypt(json);
		// Creating the folder does nothing when it already exists.
		Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
		// The recent-list update and title message below continue on the calling thread.
		await File.WriteAllTextAsync(filePath, persistedContent, Encoding.UTF8);

		var imagePreview = nodeEditor.GetLatestImage();

		_recentProjectsService.UpsertLocalRecent(filePath, imagePreview, DateTime.UtcNow);

		WeakReferenceMessenger.Default.Send(new AppTitleProjectName(project.Name));
		_currentProjectFilePath = filePath;
		MarkUnsaved(false);
	}

	/// <summary>
	/// Returns true when the caller may go on. Primary saves and goes on only if the save finished,
	/// Secondary discards the changes, and anything else cancels.
	/// </summary>
	public async Task<bool> UnsavedInfo() {
		if (!await ConfirmDiscardUnsavedDrawingsAsync()) {
			return false;
		}

		if (!_isUnsaved) {
			return true;
		}

		var result = await _dialogManager.ShowAsync(DialogKey.UnsavedChanges);
		if (result == ContentDialogResult.Primary) {
			return await SaveCurrentProjectAsync();
		}

		if (result == ContentDialogResult.Secondary) {
			return true;
		}

		return false;
	}

	/// <summary>
	/// Returns true at once when there are no unsaved drawings. On Primary, the message is sent
	/// before the session is cleared, so listeners see the discard while the drawings still exist.
	/// </summary>
	private async Task<bool> ConfirmDiscardUnsavedDrawingsAsync() {
		if (!PainterSession.HasUnsavedDrawings()) {
			return true;
		}
		var result = await _dialogManager.ShowAsync(DialogKey.UnsavedDrawings);
		if (result != ContentDialogResult.Primary) {
			return false;
		}
		WeakReferenceMessenger.Default.Send(new DiscardUnsavedDrawingsMessage());
		PainterSession.DiscardUnsavedDrawings();
		return true;
	}

	/// <summary>
	/// Blank or missing paths return silently. Secondary merges, None cancels, and any other answer
	/// replaces the graph. The path is stored after LoadProject, replacing the project name that
	/// SetCurrentProject put there.
	/// </summary>
	public async Task LoadFromPath(string filePath, CancellationToken ct) {
		if (string.IsNullOrWhiteSpace(filePath)) {
			return;
		}

		if (!File.Exists(filePath)) {
			return;
		}

		if (!await UnsavedInfo()) {
			return;
		}

		bool merge = false;

		if (_currentProjectFilePath is not null) {
			var result = await _dialogManager.ShowAsync(DialogKey.OpenOrMergeProject);
			if (result == ContentDialogResult.Secondary) {
				merge = true;
			} else if (result == ContentDialogResult.None) {
				return;
			}
		}

		// A null DTO makes LoadProject return without changes. Errors from reading, decrypting or
		// deserializing go to the caller.
		var fileContent = await File.ReadAllTextAsync(filePath, Encoding.UTF8, ct);
		var decryptedContent = _dataCryptoService.Decrypt(fileContent);
		var project = JsonSerializer.Deserialize<WorkspaceProjectDto?>(decryptedContent);

		await LoadProject(project, merge, ct);

		_currentProjectFilePath = filePath;
	}

	/// <summary>
	/// Loads a project packaged as an application resource. Afterwards the path is set to null, so
	/// Save opens the Save As dialog rather than trying to write to the resource.
	/// </summary>
	public async Task LoadFromUri(Uri resourceUri, CancellationToken ct) {
		StreamResourceInfo? resourceInfo = Application.GetResourceStream(resourceUri);
		if (resourceInfo is null) {
			return;
		}

		if (!await UnsavedInfo()) {
			return;
		}

		bool merge = false;

		if (_currentProjectFilePath is not null) {
			var result = await _dialogManager.ShowAsync(DialogKey.OpenOrMergeProject);
			if (result == ContentDialogResult.Secondary) {
				merge = true;
			} else if (result == ContentDialogResult.None) {
				return;
			}
		}

		using var reader = new StreamReader(resourceInfo.Stream, Encoding.UTF8);

		var fileContent = await reader.ReadToEndAsync(ct);
		var decryptedContent = _dataCryptoService.Decrypt(fileContent);
		var project = JsonSerializer.Deserialize<WorkspaceProjectDto?>(decryptedContent);

		await LoadProject(project, merge, ct);

		_currentProjectFilePath = null;
	}

	/// <summary>
	/// Always replaces the graph without offering a merge. A null value from the server makes
	/// LoadProject a no-op.
	/// </summary>
	public async Task LoadFromServerWorkspace(Guid projectId, CancellationToken ct) {
		if (!await UnsavedInfo()) {
			return;
		}

		var result = await _serverHttpClient.GetWorkspaceProject(projectId, ct);
		await LoadProject(result.Value, false, ct);
	}

	/// <summary>
	/// Converts legacy projects first, then navigates to the renderer page on the dispatcher before
	/// the editor is filled.
	/// </summary>
	private async Task LoadProject(WorkspaceProjectDto? project, bool merge, CancellationToken ct) {
		if (project is null) {
			return;
		}

		project = LegacyProjectConverter.ConvertToCurrent(project);

		await Application.Current.Dispatcher.InvokeAsync(() => {
			_navigationService.Navigate(typeof(RendererPage));
		}, System.Windows.Threading.DispatcherPriority.Normal);

		try {
			await _progressWindowService.RunAsync("Loading project", "Preparing...", async (p, progressCt) => {
				// Either the caller's token or the window's cancel stops the load.
				using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, progressCt);
				var linkedCt = linked.Token;

				p.Indeterminate();
				p.Message("Loading...");

				var main = NEApi.Instance;
				IReadOnlyList<NodeEditor.ViewModels.NodeViewModel> added = Array.Empty<NodeEditor.ViewModels.NodeViewModel>();

				linkedCt.ThrowIfCancellationRequested();

				// InvokeAsync<Task> returns an operation whose result is the lambda's task. The
				// outer await gets that task, and the inner await waits for the async apply to
				// complete.
				await await Application.Current.Dispatcher.InvokeAsync<Task>(async () => {
					linkedCt.ThrowIfCancellationRequested();
					added = await ProjectMapper.ApplyToClient(main, project, merge, offsetX: 300);
				}, System.Windows.Threading.DispatcherPriority.Background);

				// ContextIdle priority runs below the Background apply above, so the refresh and
				// zoom see the applied nodes. The editor zooms to the selected or latest added
				// node, or else the first added node, and does not zoom when nothing was added.
				await await Application.Current.Dispatcher.InvokeAsync<Task>(async () => {
					linkedCt.ThrowIfCancellationRequested();
					await RefreshProcessingNodesAsync(main, linkedCt);
					linkedCt.ThrowIfCancellationRequested();
					var focusNode = added.GetSelectedOrLatestNode();
					if (focusNode is null) {
						var firstAdded = added?.FirstOrDefault()?.Id;
						if (firstAdded is not null) {
							NEApi.Instance.ZoomToNode(firstAdded.Value, 0.8, 20, 400, false);
						}
					} else {
						NEApi.Instance.ZoomToNode(focusNode.Id, 0.8, 20, 400, false);
					}
				}, System.Windows.Threading.DispatcherPriority.ContextIdle);

				linkedCt.ThrowIfCancellationRequested();

				// A replacing load makes this project current and clean. A merge keeps the current
				// project but marks it dirty, because the combined graph matches no saved file.
				if (!merge) {
					SetCurrentProject(project.Name);
					MarkUnsaved(false);
				}

				if (merge) {
					MarkUnsaved(true);
				}

				p.Progress(1);
			});
			// Runs only after the window finishes without cancellation, so undo cannot step back
			// into the graph from before the load.
			NEApi.Instance.ResetHistory();
		}
		catch (OperationCanceledException) {
			// User canceled or app shutdown.
		}
	}

	/// <summary>
	/// Picks media nodes that are processing or highlighted as processed and whose payload is an
	/// InferenceWorkflowItem with a non-empty attempt id. It sends the server one request with the
	/// distinct ids. A failed request or a null value leaves every node unchanged.
	/// </summary>
	private async Task RefreshProcessingNodesAsync(NEApi main, CancellationToken ct) {
		var processingNodes = main.Nodes
			.OfType<NodeEditor.ViewModels.MediaNodeViewModel>()
			.Where(node => node.IsProcessing || node.BorderEffect == NodeEditor.Enums.NodeBorderEffect.HighlightProcessed)
			.Select(node => new {
				NodeId = node.Id,
				WorkflowItem = node.Payload as InferenceWorkflowItem,
			})
			.Where(item => item.WorkflowItem is not null && item.WorkflowItem.InferenceAttemptId != Guid.Empty)
			.ToList();

		if (processingNodes.Count == 0) {
			return;
		}

		var request = new InferenceAttemptsStatusRequest {
			InferenceAttemptIds = processingNodes
				.Select(item => item.WorkflowItem!.InferenceAttemptId)
				.Distinct()
				.ToList()
		};

		var result = await _serverHttpClient.GetInferenceAttemptsStatus(request, ct);
		if (!result.Succeeded || result.Value is null) {
			return;
		}

		foreach (var workflowItem in result.Value) {
			// When several nodes share an attempt id, only the first one found is updated.
			var node = processingNodes.FirstOrDefault(item => item.WorkflowItem!.InferenceAttemptId == workflowItem.InferenceAttemptId);
			if (node is null) {
				continue;
			}

			// Succeeded marks the node done, while Failed, Cancelled and Stale mark it failed. Any
			// other status leaves the node as it is.
			if (workflowItem.Status == InferenceJobStatus.Succeeded) {
				_generationNodePresenterService.SetSucceeded(workflowItem, node.NodeId);
				continue;
			}

			if (workflowItem.Status is InferenceJobStatus.Failed or InferenceJobStatus.Cancelled or InferenceJobStatus.Stale) {
				_generationNodePresenterService.SetFailed(workflowItem, node.NodeId);
			}
		}
	}
}
