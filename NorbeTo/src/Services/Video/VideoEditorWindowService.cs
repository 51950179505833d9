using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Messages;
using NorbeTo.Core;
using NorbeTo.Core.Media.Video.Editing;
using NorbeTo.Core.Services;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.UserControls.Player;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NorbeTo.Views.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.Services.Video;

/// <summary>
/// Owns all video editor windows, mapping each to the file it was opened with, and remembers the
/// last one activated.
/// </summary>
public sealed class VideoEditorWindowService : IVideoEditorWindowService
{
    private readonly IVideoEditorService _editorService;
    private readonly IVideoConverterPluginService _pluginService;
    private readonly IProcessingWindowService _processingWindowService;
    private readonly IAppMessageBoxService _appMessageBoxService;
    private readonly IWindowService _windowService;
    private readonly Dictionary<VideoEditorWindow, string> _windows = [];
    private readonly SemaphoreSlim _extensionsGate = new(1, 1);
    private bool _extensionsLoaded;
    private VideoEditorWindow? _lastActiveWindow;

    public VideoEditorWindowService(
        IVideoEditorService editorService,
        IVideoConverterPluginService videoConverterPluginService,
        IProcessingWindowService processingWindowService,
        IAppMessageBoxService appMessageBoxService,
        IWindowService windowService)
    {
        _editorService = editorService;
        _pluginService = videoConverterPluginService;
        _processingWindowService = processingWindowService;
        _appMessageBoxService = appMessageBoxService;
        _windowService = windowService;
    }

    public async Task ShowAsync(string source, CancellationToken cancellationToken = default)
    {
        // Validates the path before any prompts, so a missing file fails without showing a
        // download dialog.
        var path = ExistingFile(source);
        if (!await _pluginService.EnsureAvailableAsync(cancellationToken: cancellationToken))
            return;

        if (!await EnsureExtensionsLoadedAsync(cancellationToken))
            return;

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            ShowWindow(path);
        });
    }

    public async Task<bool> AddFileAsync(
        string source,
        CancellationToken cancellationToken = default,
        bool allowDiscard = false)
    {
        var path = ExistingFile(source);
        // The prompt and window work must run on the UI thread; Unwrap yields the inner task's
        // result.
        return await Application.Current.Dispatcher
            .InvokeAsync(() => AddFileCoreAsync(path, cancellationToken, allowDiscard))
            .Task
            .Unwrap();
    }

    private async Task<bool> AddFileCoreAsync(string source, CancellationToken cancellationToken, bool allowDiscard)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Falls back to the most recently added editor when none has been activated yet.
        var existing = _lastActiveWindow ?? _windows.Keys.LastOrDefault();
        var result = await _appMessageBoxService.ShowAsync(
            new AppMessageBoxOptions(
                "Use video",
                (existing is null
                    ? "Edit the video or use it directly as a node?"
                    : "Add the video to the existing editor, open a new one, or use it directly as a node?")
                + (allowDiscard ? "\n\nDiscard permanently deletes this recording." : string.Empty),
                existing is null ? "Edit" : "Existing",
                existing is null ? null : "New",
                "Use",
                AppMessageBoxButtonStyle.Information,
                AppMessageBoxButtonStyle.Standard,
                AppMessageBoxButtonStyle.Standard,
                AppMessageBoxResult.Tertiary,
                allowDiscard ? "Discard" : null,
                AppMessageBoxButtonStyle.Standard),
            cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        // Discard is only honoured when the caller allowed it; the file is deleted and nothing
        // else happens.
        if (allowDiscard && result == AppMessageBoxResult.Additional)
        {
            try
            {
                System.IO.File.Delete(source);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
                throw new System.IO.IOException($"Could not discard the recording at {source}: {ex.Message}", ex);
            }
            return false;
        }

        if (result == AppMessageBoxResult.Tertiary)
        {
            // Re-checks the file exists because it may have been removed while the dialog was
            // open.
            WeakReferenceMessenger.Default.Send(new VideoEditorRenderedVideoAsNodeMessage(ExistingFile(source)));

            var activeWindow = _windowService.CurrentWindow ?? Application.Current.MainWindow;
            if (activeWindow is not null)
            {
                if (activeWindow.WindowState == WindowState.Minimized)
                    activeWindow.WindowState = WindowState.Normal;

                activeWindow.Show();
                activeWindow.Activate();
                activeWindow.Focus();
            }

            return true;
        }

        // The plugin and playback support are only required for editing, not for using the video
        // as a node.
        if (result is not (AppMessageBoxResult.Primary or AppMessageBoxResult.Secondary)
            || !await _pluginService.EnsureAvailableAsync(cancellationToken: cancellationToken)
            || !await EnsureExtensionsLoadedAsync(cancellationToken))
        {
            return false;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var window = result == AppMessageBoxResult.Primary ? existing : null;
        // The chosen editor may have closed while the dialog or downloads were awaited.
        if (window is not null && !_windows.ContainsKey(window))
            throw new InvalidOperationException("The selected video editor was closed before the video could be added.");

        // A new editor here does not import on load, since the file is added explicitly right
        // after.
        window ??= CreateWindow(source, false);
        if (!window.IsVisible)
            window.Show();

        if (window.WindowState == WindowState.Minimized)
            window.WindowState = WindowState.Normal;

        window.Activate();
        await window.AddFileAsync(source, cancellationToken);
        return true;
    }

    private static string ExistingFile(string source)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        var path = System.IO.Path.GetFullPath(source);
        if (!System.IO.File.Exists(path))
            throw new System.IO.FileNotFoundException("The video file does not exist.", path);

        return path;
    }

    private async Task<bool> EnsureExtensionsLoadedAsync(CancellationToken cancellationToken)
    {
        await _extensionsGate.WaitAsync(cancellationToken);
        try
        {
            // Playback warm-up runs at most once per service; a failed attempt is retried on the
            // next call.
            if (_extensionsLoaded)
                return true;

            _extensionsLoaded = await _processingWindowService.RunAsync(
                new ProcessingWindowOptions
                {
                    Title = "Video edit extensions",
                    Subtitle = "Loading video edit extensions…",
                    InfoTitle = "Video editor",
                    InfoDetails = "Preparing video playback",
                    Icon = SymbolRegular.Video20,
                    InfoIcon = SymbolRegular.Video20,
                    CanCancel = false,
                },
                async (progress, _) =>
                {
                    progress.Indeterminate();
                    await VlcPlayerViewModel.WarmUpAsync();
                },
                cancellationToken);
            return _extensionsLoaded;
        }
        finally
        {
            _extensionsGate.Release();
        }
    }

    private VideoEditorWindow ShowWindow(string source)
    {
        // An editor already open for the same path, compared case-insensitively, is brought
        // forward instead of duplicated.
        var existing = _windows.FirstOrDefault(
            entry => string.Equals(entry.Value, source, StringComparison.OrdinalIgnoreCase)).Key;
        if (existing is not null)
        {
            // Pauses any preview of this file so the editor does not play it at the same time.
            WeakReferenceMessenger.Default.Send(new PauseVideoPreviewMessage(source));
            if (!existing.IsVisible)
                existing.Show();

            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;

            existing.Activate();
            return existing;
        }

        return CreateWindow(source);
    }

    private VideoEditorWindow CreateWindow(string source, bool importOnLoad = true)
    {
        WeakReferenceMessenger.Default.Send(new PauseVideoPreviewMessage(source));

        var owner = _windowService.CurrentWindow ?? Application.Current.MainWindow;
        var window = new VideoEditorWindow(
            _editorService,
            new VideoEditorExportPresenter(_processingWindowService),
            source,
            AppPaths.AppDataUserVideosFilesPath,
            owner,
            importOnLoad);
        // Owner is only set while visible, since WPF cannot own a window with an unshown owner.
        if (owner?.IsVisible == true)
            window.Owner = owner;
        _windows.Add(window, source);
        window.Activated += (_, _) => _lastActiveWindow = window;
        // Editors close along with their owner; the handler is detached on close to avoid keeping
        // closed editors alive.
        EventHandler closeWithMain = (_, _) => window.Close();
        if (owner is not null)
            owner.Closed += closeWithMain;
        window.Closed += (_, _) =>
        {
            _windows.Remove(window);
            if (ReferenceEquals(_lastActiveWindow, window))
                _lastActiveWindow = _windows.Keys.LastOrDefault();

            if (owner is not null)
                owner.Closed -= closeWithMain;
        };
        try
        {
            window.Show();
            // The owner was only part of creation. The unowned editor retains
            // its taskbar entry and can be reopened while the parent is hidden.
            window.Owner = null;
            return window;
        }
        catch
        {
            // On a failed show the window is removed from tracking before closing so the map never
            // holds a dead editor.
            _windows.Remove(window);
            window.Close();
            throw;
        }
    }
}
