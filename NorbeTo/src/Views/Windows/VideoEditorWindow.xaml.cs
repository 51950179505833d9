/*
 * Hosts the video editor control for one source file. The constructor wires in the editor service
 * and export presenter, binds Ctrl+Z and Ctrl+Y to undo and redo, and can queue the source for
 * import. AddFileAsync adds more files later, reports failure as an exception and passes the
 * caller's cancellation token on to the session's Cancel. Each export is broadcast as a message
 * and brings the main window to the front. Closing marks the window closed, detaches the export
 * handler and cancels any session work, after which AddFileAsync refuses new files.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using NorbeTo.Core.Media.Video.Editing;
using NorbeTo.Messages;
using NorbeTo.UserControls.VideoEditor;
using NorbeTo.ViewModels;
using CommunityToolkit.Mvvm.Messaging;
using Wpf.Ui.Controls;

namespace NorbeTo.Views.Windows;

public partial class VideoEditorWindow : FluentWindow
{
    private readonly Window? _mainWindow;
    private bool _closed;

    public VideoEditorWindow(
        IVideoEditorService service,
        IVideoEditorExportPresenter exportPresenter,
        string source,
        string outputDirectory,
        Window? mainWindow,
        bool importOnLoad = true)
    {
        _mainWindow = mainWindow;
        InitializeComponent();
        Title = "Video Edit — " + Path.GetFileName(source);
        Editor.Initialize(service, outputDirectory, null, exportPresenter);
        InputBindings.Add(new KeyBinding(Editor.Session.UndoCommand, Key.Z, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(Editor.Session.RedoCommand, Key.Y, ModifierKeys.Control));
        // With importOnLoad false the editor starts empty, and the source only supplies the window
        // title.
        Editor.SelectedVideoSource = importOnLoad ? source : null;
        Editor.VideoExported += OnVideoExported;
    }

    // Adds a video file to the editor once. Call on the UI thread.
    public async Task AddFileAsync(string source, CancellationToken cancellationToken = default)
    {
        Dispatcher.VerifyAccess();
        cancellationToken.ThrowIfCancellationRequested();
        if (_closed)
        {
            throw new InvalidOperationException("The video editor has been closed.");
        }
        // Using the full path lets the duplicate checks match one file however the caller spelled
        // it, and those checks also ignore case.
        var path = Path.GetFullPath(source);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The video file does not exist.", path);
        }
        var session = Editor.Session
            ?? throw new InvalidOperationException("The video editor is not initialized.");
        if (session.Clips.Any(clip => string.Equals(clip.Media.FilePath, path, StringComparison.OrdinalIgnoreCase)))
        {
            // The file is already a clip, so the call completes without a second import.
            return;
        }
        if (session.IsBusy)
        {
            throw new InvalidOperationException("The video editor is busy. Wait for the current operation, then try importing the file again.");
        }
        // importing limits the token callback to the import itself, so a cancel that arrives after
        // AddFilesAsync ends does not stop later session work. The callback may run on any thread,
        // so it is sent to the dispatcher, where this flag is read and written.
        bool importing = true;
        // Disposing the registration when the method returns stops the token from reaching the
        // session afterwards.
        using var registration = cancellationToken.Register(() =>
            Dispatcher.BeginInvoke(() =>
            {
                if (importing)
                {
                    session.Cancel();
                }
            }));
        try
        {
            await Editor.AddFilesAsync([path]);
        }
        finally
        {
            importing = false;
        }
        // Cancellation is reported only after the import has ended, even if the editor stopped
        // early.
        cancellationToken.ThrowIfCancellationRequested();
        // Success is judged by whether the file now appears as a clip. When the session's status
        // text is present, it becomes the error message.
        if (_closed || !session.Clips.Any(clip =>
                string.Equals(clip.Media.FilePath, path, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(session.Status)
                ? "The video could not be added to the editor. The source file is unchanged."
                : session.Status);
        }
    }

    private void OnVideoExported(object? sender, string path)
    {
        // The exported path is broadcast first, even when no window can be brought forward.
        WeakReferenceMessenger.Default.Send(new VideoEditorRenderedVideoAsNodeMessage(path));
        // Falls back to the application's main window when none was passed in, and with neither
        // the method only sends the message.
        var window = _mainWindow ?? System.Windows.Application.Current.MainWindow;
        if (window == null)
        {
            return;
        }

        if (window.WindowState == WindowState.Minimized)
        {
            window.WindowState = WindowState.Normal;
        }

        window.Show();
        window.Activate();
        window.Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Set first so that an AddFileAsync still awaiting its import sees the window as closed
        // and throws.
        _closed = true;
        Editor.VideoExported -= OnVideoExported;
        Editor.Session?.Cancel();
        base.OnClosed(e);
    }
}
