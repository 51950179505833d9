/*
 * Hosts a named-pipe server that lets external clients drive the running app. A background loop
 * creates one pipe instance, waits for a client, then reads framed operations (an operation byte
 * followed by an operation-specific body). It keeps reading until the client disconnects or a
 * frame is rejected, then disposes the pipe and recreates it. Each handler decodes its body with
 * the bounded readers, turns it into a bitmap, path or request, and publishes it through
 * WeakReferenceMessenger or the UI dispatcher. Handlers return false to drop the connection and
 * true to keep reading.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorbeTo.Pipes.Messages;
using NorbeTo.Pipes.Enums;
using NorbeTo.Core.Utils;
using NorbeTo.Pipes.Models;
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using NorbeTo.Core.Services;
using NorbeTo.Views.Pages;
using NorbeTo.Messages;
using NorbeTo.Services;

namespace NorbeTo.Pipes.Services;

/// <summary>
/// Runs as a hosted background service; each of the three dependencies must be non-null or
/// construction throws ArgumentNullException.
/// </summary>
public class ExternalApiNamedPipeService(
    ILogger<ExternalApiNamedPipeService> logger,
    IWindowService windowService,
    RalroVelProtocolActivation protocolActivation) : BackgroundService
{
    /// <summary>
    /// Shared with ExternalApiNamedPipeClient, which connects to this exact name on the local
    /// machine.
    /// </summary>
    public const string PipeName = "TorvaTec_AiRenderer_PromptImagePipe";
    /// <summary>
    /// Upper bounds on declared lengths, checked before any buffer is allocated: 67,108,864 bytes
    /// per image, 65,536 for metadata JSON, 4,096 for a file path and 32,768 for a protocol URI,
    /// all counted in UTF-8 bytes rather than characters.
    /// </summary>
    private const int MaxImageBytes = 64 * 1024 * 1024;
    private const int MaxMetadataBytes = 64 * 1024;
    private const int MaxPathBytes = 4096;
    private const int MaxProtocolUriBytes = 32 * 1024;

    private readonly ILogger<ExternalApiNamedPipeService> _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    private readonly IWindowService _windowService = windowService ?? throw new ArgumentNullException(nameof(windowService));
    private readonly RalroVelProtocolActivation _protocolActivation = protocolActivation ?? throw new ArgumentNullException(nameof(protocolActivation));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("NamedPipe service starting for pipe '{PipeName}'", PipeName);

        // Each pass serves a single client connection, so clients are handled one after another.
        while (!stoppingToken.IsCancellationRequested)
        {
            NamedPipeServerStream? pipeServer = null;
            try
            {
                // Only one server instance of this name may exist, and Asynchronous lets
                // WaitForConnectionAsync wait without blocking a thread and observe the stopping
                // token.
                pipeServer = new NamedPipeServerStream(
                    PipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                _logger.LogDebug("Pipe created, waiting for connection…");

                // Stopping the host cancels this wait; the OperationCanceledException is caught
                // below and the while condition then ends the loop.
                await pipeServer.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false);

                _logger.LogInformation("Client connected through named pipe");

                // leaveOpen keeps the reader's disposal from closing the pipe; the finally block
                // owns disconnecting and disposing it.
                using var br = new BinaryReader(pipeServer, Encoding.UTF8, leaveOpen: true);

                // One connection may carry several operations back to back, so reading continues
                // until end of stream or until a handler rejects a frame.
                while (pipeServer.IsConnected)
                {
                    if (!TryReadByte(br, out var opByte))
                    {
                        _logger.LogDebug("Client disconnected before op type.");
                        break;
                    }

                    var operationType = (OperationType)opByte;
                    if (!HandleOperation(br, operationType, opByte))
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // Expected on shutdown
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error during named pipe processing");
            }
            finally
            {
                // Disconnect failures are swallowed so Dispose still runs and the next pass can
                // create a fresh instance with the same name.
                if (pipeServer != null)
                {
                    try
                    {
                        if (pipeServer.IsConnected)
                            pipeServer.Disconnect();
                    }
                    catch
                    {
                    }
                    pipeServer.Dispose();
                }
            }
        }

        _logger.LogInformation("NamedPipe service stopped.");
    }

    /// <summary>
    /// Dispatches on the operation byte. The return value is the loop's keep-reading flag: false
    /// closes the connection, true waits for the next operation byte.
    /// </summary>
    private bool HandleOperation(BinaryReader br, OperationType operationType, byte opByte)
    {
        switch (operationType)
        {
            case OperationType.ImportPromptImage:
                return HandleImportPromptImage(br);

            case OperationType.InstantRenderRequest:
                return HandleInstantRenderRequest(br);

            case OperationType.OpenProjectFile:
                return HandleAppActivation(br);

            case OperationType.ProtocolActivation:
                return HandleAppActivation(br, isProtocolActivation: true);
            
            case OperationType.RecordEntireWindow:
                return HandleRecordEntireWindow(br);

            default:
                // An unknown byte keeps the connection open, so any body bytes that follow are
                // read as further operation bytes.
                _logger.LogWarning("Unknown operation type byte: {OpByte}", opByte);
                return true;
        }
    }

    /// <summary>
    /// Frame body: plugin byte, Int32 image length, image bytes. Unlike an instant render, a bitmap
    /// that fails to decode here ends the connection.
    /// </summary>
    private bool HandleImportPromptImage(BinaryReader br)
    {
        if (!TryReadPluginType(br, out var pluginType))
        {
            _logger.LogDebug("Client disconnected before plugin type.");
            return false;
        }

        if (!TryReadPayload(br, MaxImageBytes, "image size", out var imageData))
            return false;

        try
        {
            var bmp = CreateBitmapImage(imageData);
            WeakReferenceMessenger.Default.Send(new PipeSendViewMessage(bmp, pluginType));
            _logger.LogInformation("Prompt image posted to messenger. Plugin={Plugin}", pluginType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process received bitmap");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Frame body: plugin byte, Int32 image length, image bytes, Int32 metadata length, UTF-8 JSON.
    /// Decode failures are caught inside ProcessInstantRenderRequest, so the connection stays open
    /// even when the image is bad.
    /// </summary>
    private bool HandleInstantRenderRequest(BinaryReader br)
    {
        if (!TryReadPluginType(br, out var pluginType))
        {
            _logger.LogDebug("Client disconnected before plugin type.");
            return false;
        }

        if (!TryReadPayload(br, MaxImageBytes, "image size", out var imageData))
            return false;

        if (!TryReadMetadata(br, out var requestModel))
            return false;

        _logger.LogInformation(
            "Received instant render request: {Bytes} bytes from {Plugin}, promptLength={PromptLength}, engineId={EngineId}",
            imageData.Length,
            pluginType,
            requestModel.Prompt?.Length ?? 0,
            requestModel.EngineId);

        ProcessInstantRenderRequest(imageData, pluginType, requestModel.Prompt ?? string.Empty, requestModel.EngineId);
        return true;
    }

    /// <summary>
    /// The frame body is just the plugin byte; it is only logged, and the posted request always
    /// asks for the entire window.
    /// </summary>
    private bool HandleRecordEntireWindow(BinaryReader br)
    {
        if (!TryReadPluginType(br, out var pluginType))
        {
            _logger.LogDebug("Client disconnected before plugin type.");
            return false;
        }

        WeakReferenceMessenger.Default.Send(new ScreenRecordingRequestedMessage(
            NorbeTo.Core.Models.ScreenRecorder.ScreenCaptureMode.EntireWindow));

        _logger.LogInformation("Entire window recording request posted to messenger. Plugin={Plugin}", pluginType);
        return true;
    }

    /// <summary>
    /// Frame body: Int32 length and UTF-8 text, limited to 32,768 bytes for protocol URIs and 4,096
    /// for file paths. The main window is restored and focused before the payload is routed.
    /// </summary>
    private bool HandleAppActivation(BinaryReader br, bool isProtocolActivation = false)
    {
        if (!TryReadString(br,
                isProtocolActivation ? MaxProtocolUriBytes : MaxPathBytes,
            "activation payload length",
            out var activationPayload))
            return false;
        
        if (!isProtocolActivation)
            _logger.LogInformation("Received workspace file path via pipe: {Path}", activationPayload);
        
        // Invoke runs synchronously on the UI thread, so the pipe loop waits until routing
        // finishes; with no current Application nothing happens, but the frame still counts as
        // handled.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var mainWindow = Application.Current.MainWindow;
            if (mainWindow != null)
            {
                if (mainWindow.WindowState == WindowState.Minimized)
                {
                    mainWindow.WindowState = WindowState.Normal;
                }

                mainWindow.Activate();
                // Toggling Topmost brings the window in front of others without leaving it
                // permanently on top.
                mainWindow.Topmost = true;
                mainWindow.Topmost = false;
                mainWindow.Focus();
            }

            if (isProtocolActivation)
            {
                // Protocol URIs go to the protocol handler as received, even when blank, and skip
                // the file routing below.
                _protocolActivation.Receive(activationPayload);
                return;
            }

            if (!string.IsNullOrWhiteSpace(activationPayload))
            {
                // Opening an image file from the external API should always open it in the renderer page.
                if (activationPayload.IsSupportedInputImageFilePath())
                {
                    _windowService.RedirectToMain(typeof(RendererPage));
                    WeakReferenceMessenger.Default.Send(new PipeOpenImageFileMessage(activationPayload));
                }
                else
                {
                    // Any non-blank path that is not a supported input image is treated as a
                    // workspace file.
                    WeakReferenceMessenger.Default.Send(new PipeOpenWorkspaceMessage(activationPayload));
                }
            }
        }, DispatcherPriority.Normal);

        return true;
    }

    private bool TryReadPluginType(BinaryReader br, out PluginType pluginType)
    {
        pluginType = default;

        if (!TryReadByte(br, out var pluginTypeByte))
            return false;

        pluginType = (PluginType)pluginTypeByte;
        return true;
    }

    /// <summary>
    /// Reads an Int32 length prefix and then exactly that many bytes. For example, prefix bytes 00
    /// 00 10 00 (little-endian) give 1,048,576, which is read in full; -1, or 67,108,865 against
    /// the image limit, is rejected before allocation. A length of 0 yields an empty array.
    /// </summary>
    private bool TryReadPayload(BinaryReader br, int maxSize, string sizeLabel, out byte[] payload)
    {
        payload = Array.Empty<byte>();

        if (!TryReadInt32(br, out var payloadSize))
        {
            _logger.LogDebug("Client disconnected before {SizeLabel}.", sizeLabel);
            return false;
        }

        if (payloadSize < 0 || payloadSize > maxSize)
        {
            _logger.LogWarning("Invalid {SizeLabel}: {PayloadSize} bytes.", sizeLabel, payloadSize);
            return false;
        }

        var data = ReadExactly(br, payloadSize);
        if (data == null)
        {
            _logger.LogWarning("Client disconnected during payload read.");
            return false;
        }

        payload = data;
        return true;
    }

    /// <summary>
    /// Same length-prefixed read as TryReadPayload with the 65,536-byte limit, followed by JSON
    /// deserialization. A zero length, whitespace or a JSON null all yield a default request with
    /// Prompt null and EngineId Guid.Empty; malformed JSON ends the connection.
    /// </summary>
    private bool TryReadMetadata(BinaryReader br, out InstantRenderRequest requestModel)
    {
        requestModel = new InstantRenderRequest();

        if (!TryReadInt32(br, out var metadataLength))
        {
            _logger.LogDebug("Client disconnected before metadata length.");
            return false;
        }

        if (metadataLength < 0 || metadataLength > MaxMetadataBytes)
        {
            _logger.LogWarning("Invalid metadata length: {MetadataLength} bytes.", metadataLength);
            return false;
        }

        var metadataBytes = ReadExactly(br, metadataLength);
        if (metadataBytes == null)
        {
            _logger.LogWarning("Client disconnected during metadata payload read.");
            return false;
        }

        var metadataJson = metadataLength > 0 ? Encoding.UTF8.GetString(metadataBytes) : string.Empty;
        try
        {
            // Default System.Text.Json options apply, so property names must match Prompt and
            // EngineId exactly, including case.
            requestModel = string.IsNullOrWhiteSpace(metadataJson)
                ? new InstantRenderRequest()
                : JsonSerializer.Deserialize<InstantRenderRequest>(metadataJson) ?? new InstantRenderRequest();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to deserialize instant render metadata");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads a length-prefixed UTF-8 string; the limit applies to the encoded byte count, so
    /// non-ASCII text fits fewer characters than the limit.
    /// </summary>
    private bool TryReadString(BinaryReader br, int maxLength, string lengthLabel, out string value)
    {
        value = string.Empty;

        if (!TryReadInt32(br, out var length))
        {
            _logger.LogDebug("Client disconnected before {LengthLabel}.", lengthLabel);
            return false;
        }

        if (length < 0 || length > maxLength)
        {
            _logger.LogWarning("Invalid {LengthLabel}: {Length} bytes.", lengthLabel, length);
            return false;
        }

        var bytes = ReadExactly(br, length);
        if (bytes == null)
        {
            _logger.LogWarning("Client disconnected during string payload read.");
            return false;
        }

        value = length > 0 ? Encoding.UTF8.GetString(bytes) : string.Empty;
        return true;
    }

    /// <summary>
    /// Maps end of stream to false so that a client closing between frames is a normal exit; other
    /// I/O exceptions propagate to ExecuteAsync, which logs them and recreates the pipe.
    /// </summary>
    private static bool TryReadByte(BinaryReader br, out byte value)
    {
        try
        {
            value = br.ReadByte();
            return true;
        }
        catch (EndOfStreamException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Reads four bytes as a little-endian Int32; an end of stream partway through the value also
    /// returns false.
    /// </summary>
    private static bool TryReadInt32(BinaryReader br, out int value)
    {
        try
        {
            value = br.ReadInt32();
            return true;
        }
        catch (EndOfStreamException)
        {
            value = 0;
            return false;
        }
    }

    /// <summary>
    /// Read can return fewer bytes than requested, so this loops until count bytes have arrived; a
    /// zero-byte read means the client closed and yields null. The whole buffer is allocated up
    /// front from the already validated length.
    /// </summary>
    private static byte[]? ReadExactly(BinaryReader br, int count)
    {
        var data = new byte[count];
        var offset = 0;

        while (offset < count)
        {
            var read = br.Read(data, offset, count - offset);
            if (read <= 0)
                return null;

            offset += read;
        }

        return data;
    }

    public void ProcessReceivedBitmap(byte[] imageData, PluginType pluginType)
    {
    }

    /// <summary>
    /// Decodes and publishes an instant-render request; errors are logged rather than rethrown, and
    /// a null prompt becomes empty.
    /// </summary>
    public void ProcessInstantRenderRequest(byte[] imageData, PluginType pluginType, string prompt, Guid engineId)
    {
        try
        {
            var bmp = CreateBitmapImage(imageData);
            WeakReferenceMessenger.Default.Send(new PipeInstantRenderMessage(bmp, pluginType, prompt ?? string.Empty, engineId));
            _logger.LogInformation(
                "Instant render request posted to messenger. Plugin={Plugin}, PromptLength={PromptLength}, EngineId={EngineId}",
                pluginType,
                prompt?.Length ?? 0,
                engineId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process instant render request");
        }
    }

    /// <summary>
    /// OnLoad decodes the whole image during EndInit, so the MemoryStream can be disposed right
    /// after; Freeze makes the bitmap usable on the UI thread even though it was built on the pipe
    /// thread. Invalid image data throws from EndInit.
    /// </summary>
    private static BitmapImage CreateBitmapImage(byte[] imageData)
    {
        var bmp = new BitmapImage();
        using (var ms = new MemoryStream(imageData))
        {
            bmp.BeginInit();
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
        }
        return bmp;
    }
}
