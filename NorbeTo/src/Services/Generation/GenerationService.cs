/*
 * Starts media generation jobs on the server for three kinds of callers, graph nodes, tool windows
 * and painter layers, and routes later job status messages back to the right one. Each started
 * attempt is recorded with its attempt id, the id of the node, window or layer it belongs to, and
 * which presenter owns it. InferenceServerMessage notifications from the weak-reference messenger
 * update history first, then use that record to send success or failure to the matching presenter.
 * GenerationToolPresenterService is that presenter for tool windows: it keeps a callback per
 * window and delivers each outcome once.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using NorbeTo.Core;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.Generation.Messages;
using NorbeTo.Core.Generation.Models;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Core.Tools.Contracts;
using NorbeTo.Domain.ImageGeneration;
using NorbeTo.Core.Extensions;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Services.Pulse;
using System.Collections.Concurrent;
using System.Windows;
using Wpf.Ui;

namespace NorbeTo.Services.Generation
{
    public class GenerationService : IGenerationService, IRecipient<InferenceServerMessage>
    {
        /// <summary>
        /// Shared between the Generate methods and message handling; it is only read or changed
        /// under _knownInferenceAttemptsLock, and entries are only ever added in this class.
        /// </summary>
        private readonly List<GenerationState> _knownInferenceAttempts = [];
        private readonly object _knownInferenceAttemptsLock = new();
        private readonly ServerHttpClient _serverHttp;
        private readonly IGenerationNodePresenterService _nodePresenter;
        private readonly IGenerationToolPresenterService _toolPresenter;
        private readonly IGenerationPainterPresenterService _painterPresenter;
        private readonly IGenerationHistoryPresenterService _historyPresenter;
        private readonly ILogger<GenerationService> _logger;

        public GenerationService(ServerHttpClient serverHttp, IGenerationNodePresenterService nodePresenter, IGenerationToolPresenterService toolPresenter, IGenerationPainterPresenterService painterPresenter, IGenerationHistoryPresenterService historyPresenter, ILogger<GenerationService> logger)
        {
            _serverHttp = serverHttp ?? throw new ArgumentNullException(nameof(serverHttp));
            _nodePresenter = nodePresenter ?? throw new ArgumentNullException(nameof(nodePresenter));
            _toolPresenter = toolPresenter ?? throw new ArgumentNullException(nameof(toolPresenter));
            _painterPresenter = painterPresenter ?? throw new ArgumentNullException(nameof(painterPresenter));
            _historyPresenter = historyPresenter ?? throw new ArgumentNullException(nameof(historyPresenter));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Status messages reach this instance from construction on; the messenger holds it
            // only weakly, so something else must keep the instance alive for it to keep
            // receiving.
            WeakReferenceMessenger.Default.Register<InferenceServerMessage>(this);
        }
        public void Receive(InferenceServerMessage message)
        {
            var inference = message.Value;

            // Runs for every message, whatever its status and whether or not the attempt was
            // recorded here.
            _historyPresenter.Update(inference);

            switch (inference.Status)
            {
                case InferenceJobStatus.Succeeded:
                    Succeeded(inference);
                    break;

                case InferenceJobStatus.Failed:
                    Failed(inference);
                    break;

                // Running updates go to the node presenter without consulting the recorded
                // attempts; any status not listed only updates history.
                case InferenceJobStatus.Running:
                    _nodePresenter.UpdateProgress(inference);
                    break;
            }
        }
        /// <summary>
        /// A rejected request is only returned as a failure; an accepted one is recorded under the
        /// placeholder node id and shown as pending by the node presenter.
        /// </summary>
        public async Task<Result> GenerateOnNode(
            MediaGenerationRequest request,
            ImageDetails imageDetails,
            Guid dummyNodeId,
            CancellationToken ct = default)
        {
            var inferenceAttempt = await _serverHttp.Generate(request, ct);

            if (inferenceAttempt.Succeeded)
            {
                var attemptState = new GenerationState
                {
                    InferenceAttemptId = inferenceAttempt.Value.InferenceAttemptId,
                    ObjectId = dummyNodeId,
                    ServiceType = GenerationServiceType.Node,
                    Status = inferenceAttempt.Value.Status,
                };

                // Recorded before the presenter call is awaited, so a success or failure message
                // that arrives meanwhile already finds the node.
                AddKnownInferenceAttempt(attemptState);

                await _nodePresenter.PendingGeneration(
                    workflowItem: inferenceAttempt.Value,
                    request: request,
                    imageDetails: imageDetails,
                    dummyNodeId: dummyNodeId);

                return Result.Success();
            }

            return Result.Failure(inferenceAttempt.Error ?? ErrorDescriptor.GenericError);
        }
        /// <summary>
        /// Unlike the node and painter paths, a rejected tool request that still carries a workflow
        /// item is recorded and routed through Failed, so the tool presenter drops the window's
        /// registration, stops its pulse and shows the error.
        /// </summary>
        public async Task<Result> GenerateOnTool(ToolRequest request, object pulseXamlObjectKey,
            Guid toolWindowId,
            CancellationToken ct = default)
        {
            var inferenceAttempt = await _serverHttp.ToolMake(request, ct);

            // A failure without a workflow item has no attempt to register; the caller gets the
            // error.
            if (inferenceAttempt.Value is null)
                return Result.Failure(inferenceAttempt.Error ?? ErrorDescriptor.GenericError);

            var attemptState = new GenerationState
            {
                InferenceAttemptId = inferenceAttempt.Value.InferenceAttemptId,
                ObjectId = toolWindowId,
                ServiceType = GenerationServiceType.Tools,
                Status = inferenceAttempt.Value.Status,
            };

            AddKnownInferenceAttempt(attemptState);

            if (inferenceAttempt.Succeeded)
                return Result.Success();

            // failed
            var fail = inferenceAttempt.Error ?? ErrorDescriptor.GenericError;
            // Copied onto the item because the tool presenter's SetFailed reads the error from
            // there.
            inferenceAttempt.Value.Error = fail;
            Failed(inferenceAttempt.Value);
            return Result.Failure(fail);
        }
        /// <summary>
        /// On rejection the painter presenter is told directly with the layer id, since no attempt
        /// was recorded for Failed to route.
        /// </summary>
        public async Task<Result> GenerateOnPainter(
            MediaGenerationRequest request,
            Guid layerId,
            CancellationToken ct = default)
        {
            var inferenceAttempt = await _serverHttp.Generate(request, ct);

            if (inferenceAttempt.Succeeded)
            {
                var attemptState = new GenerationState
                {
                    InferenceAttemptId = inferenceAttempt.Value.InferenceAttemptId,
                    ObjectId = layerId,
                    ServiceType = GenerationServiceType.Painter,
                    Status = inferenceAttempt.Value.Status,
                };

                AddKnownInferenceAttempt(attemptState);
                return Result.Success();
            }

            var fail = inferenceAttempt.Error ?? ErrorDescriptor.GenericError;
            _painterPresenter.SetFailedInternal(layerId, fail);

            return Result.Failure(fail);
        }
        public void FailPainterGeneration(Guid layerId, string error)
            => _painterPresenter.SetFailedInternal(layerId, error);

        /// <summary>
        /// Attempts not recorded by this instance are ignored; the recorded service type picks the
        /// presenter and the stored object id tells it which node, window or layer.
        /// </summary>
        private void Succeeded(InferenceWorkflowItem inference)
        {
            var state = TryGetKnownInferenceAttempt(inference.InferenceAttemptId, inference.Status);

            if (state is null)
                return;

            switch (state.ServiceType)
            {
                case GenerationServiceType.Node:
                    {
                        _nodePresenter.SetSucceeded(
                            message: inference,
                            nodeId: state.ObjectId);
                        break;
                    }

                case GenerationServiceType.Tools:
                    {
                        _toolPresenter.SetSucceeded(
                            message: inference,
                            toolWindowId: state.ObjectId);
                        break;
                    }

                case GenerationServiceType.Painter:
                    {
                        _painterPresenter.SetSucceeded(inference, state.ObjectId);
                        break;
                    }
            }
        }
        private void Failed(InferenceWorkflowItem inference)
        {
            var state = TryGetKnownInferenceAttempt(inference.InferenceAttemptId, inference.Status);

            if (state is null)
                return;

            switch (state.ServiceType)
            {
                case GenerationServiceType.Node:
                    {
                        _nodePresenter.SetFailed(
                            message: inference,
                            nodeId: state.ObjectId);
                        break;
                    }

                case GenerationServiceType.Tools:
                    {
                        _toolPresenter.SetFailed(
                            message: inference,
                            toolWindowId: state.ObjectId);
                        break;
                    }

                case GenerationServiceType.Painter:
                    {
                        _painterPresenter.SetFailed(inference, state.ObjectId);
                        break;
                    }
            }
        }

        private void AddKnownInferenceAttempt(GenerationState state)
        {
            lock (_knownInferenceAttemptsLock)
            {
                _knownInferenceAttempts.Add(state);
            }
        }

        /// <summary>
        /// Scans by attempt id and, as a side effect, stores the incoming status on the record
        /// under the same lock; the returned record is the shared instance, and with duplicate ids
        /// the first one added wins.
        /// </summary>
        private GenerationState? TryGetKnownInferenceAttempt(Guid inferenceAttemptId, InferenceJobStatus status)
        {
            lock (_knownInferenceAttemptsLock)
            {
                var state = _knownInferenceAttempts
                    .FirstOrDefault(k => k.InferenceAttemptId == inferenceAttemptId);

                if (state is not null)
                {
                    state.Status = status;
                }

                return state;
            }
        }
    }

    /// <summary>
    /// Delivers a tool result to the window registered under its id, as the painter presenter does
    /// for its layers: the resolved result file goes to the window, a failure to a snackbar, and
    /// the window's preview stops pulsing either way.
    /// </summary>
    public class GenerationToolPresenterService(
        IUiPulseService uiPulseService,
        IFileResolver fileResolver,
        ISnackbarService snackbarService) : IGenerationToolPresenterService
    {
        private readonly IUiPulseService _uiPulseService = uiPulseService ?? throw new ArgumentNullException(nameof(uiPulseService));
        private readonly IFileResolver _fileResolver = fileResolver ?? throw new ArgumentNullException(nameof(fileResolver));
        private readonly ISnackbarService _snackbarService = snackbarService ?? throw new ArgumentNullException(nameof(snackbarService));
        /// <summary>
        /// Each entry is removed by whichever of success or failure handling runs first, so a
        /// window gets at most one outcome per registration.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (object PulseKey, Action<string> ShowResult)> _toolWindows = new();

        /// <summary>
        /// Registering the same id again replaces the earlier key and callback.
        /// </summary>
        public void RegisterTool(Guid toolWindowId, object pulseKey, Action<string> showResult)
            => _toolWindows[toolWindowId] = (pulseKey, showResult);

        public void SetFailed(InferenceWorkflowItem message, Guid toolWindowId)
            => SetFailedInternal(toolWindowId, message.Error);

        public void SetSucceeded(InferenceWorkflowItem message, Guid toolWindowId)
        {
            // Resolving the file runs off the caller's thread; the resolver answers null for a file
            // it cannot get.
            _ = Task.Run(async () =>
            {
                var file = await _fileResolver.ResolveAsync(message.OutputFileUrl, message.MediaKind);
                if (file == null)
                {
                    SetFailedInternal(toolWindowId, "Generated file is not available");
                    return;
                }

                // Checked only after the file resolves, so a failure handled meanwhile wins and
                // the resolved file is dropped.
                if (!_toolWindows.TryRemove(toolWindowId, out var toolWindow))
                    return;

                _uiPulseService.Stop(toolWindow.PulseKey);
                // The callback is run on the dispatcher thread and awaited; the pulse stop above
                // needs no dispatcher because UiPulseService marshals to the UI thread itself.
                await Application.Current.Dispatcher.InvokeAsync(() => toolWindow.ShowResult(file.LocalPath));
            });
        }

        private void SetFailedInternal(Guid toolWindowId, string error)
        {
            if (!_toolWindows.TryRemove(toolWindowId, out var toolWindow))
                return;

            _uiPulseService.Stop(toolWindow.PulseKey);
            // The snackbar is queued on the dispatcher without waiting, so this returns before the
            // message shows.
            _ = Application.Current.Dispatcher.InvokeAsync(() => _snackbarService.Caution("Generation error", error));
        }
    }
}
