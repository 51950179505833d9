/*
 * Saves media that a source string points to, either one item through a save-file dialog or many
 * items into a folder the user picks. A source that parses as an absolute http or https address is
 * streamed down through the HttpClient; anything else is copied as a local file. Target names come
 * from BuildMediaFileName. The public save methods turn every failure into a false result instead
 * of throwing. Save3dModelFromNode writes nothing itself: it resolves a node's model to a local
 * path and asks the 3D viewer, by messenger, to save it.
 */
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NorbeTo.Core.Models;
using NorbeTo.Core.Services.Abstractions;
using NorbeTo.Core.Utils;
using NorbeTo.Domain;
using NorbeTo.Helpers.Linq;
using NorbeTo.Messages;
using System.IO;
using System.Net.Http;
using System.Threading;
using NodeEditor.Api;
using NodeEditor.ViewModels;
using DialogResult = System.Windows.Forms.DialogResult;
using FolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace NorbeTo.Services.Files
{
    public class FilesSaver : IFilesSaver
    {
        private const int BufferSize = 81920;

        private readonly IFileResolver _fileResolver;
        private readonly HttpClient _httpClient;
        private readonly ILogger<FilesSaver> _logger;

        public FilesSaver(
            IFileResolver fileResolver,
            HttpClient httpClient,
            ILogger<FilesSaver>? logger = null)
        {
            _fileResolver = fileResolver ?? throw new ArgumentNullException(nameof(fileResolver));
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Sets the timeout on the injected client instance itself, so it holds for every
            // request sent through that instance, not only the downloads here.
            _httpClient.Timeout = TimeSpan.FromMinutes(10);
        }

        /// <summary>
        /// A missing node or a payload without an output path ends the call quietly, while a model
        /// the resolver cannot fetch is logged.
        /// </summary>
        public async Task Save3dModelFromNode(Guid nodeId)
        {
            var mediaNode = EditorApi.Instance.Nodes
                .OfType<MediaNodeViewModel>()
                .FirstOrDefault(n => n.Id == nodeId);

            if (mediaNode == null)
                return;

            var path = mediaNode.OutputPathFromPayload();
            if (path is null)
                return;

            // The resolver fetches remote models, so the viewer always receives a local path.
            var resolvedModel = await _fileResolver.ResolveAsync(
                outputFileUrl: path,
                mediaKind: MediaKind.Model3d);

            if (resolvedModel is null)
            {
                _logger?.LogError("Save 3D model for nodeId {nodeId}: Cannot resolve model file", nodeId);
                return;
            }

            WeakReferenceMessenger.Default.Send(new Model3dViewerSaveModelRequestedMessage(
                new Model3dViewerSaveModelRequest(
                    nodeId,
                    resolvedModel.LocalPath)));
        }
        /// <summary>
        /// Returns true when at least one file was written. Null, empty or all-blank input, a
        /// cancelled folder dialog, or any exception gives false; a cancellation through ct is
        /// caught too and gives false even if some files were already saved.
        /// </summary>
        public async Task<bool> SaveMultipleMedia(IList<string> sources, CancellationToken ct = default)
        {
            try
            {
                if (sources is null || sources.Count == 0)
                    return false;

                // Distinct compares ordinally and case-sensitively, so URLs differing only in
                // letter case both stay; the naming step below keeps their files apart.
                var uniqueSources = sources
                    .Where(source => !string.IsNullOrWhiteSpace(source))
                    .Distinct()
                    .ToList();

                if (uniqueSources.Count == 0)
                    return false;

                string targetFolder;

                using (var folderDialog = new FolderBrowserDialog())
                {
                    folderDialog.Description = "Select folder to save files";
                    folderDialog.ShowNewFolderButton = true;

                    if (folderDialog.ShowDialog() != DialogResult.OK ||
                        string.IsNullOrWhiteSpace(folderDialog.SelectedPath))
                    {
                        return false;
                    }

                    targetFolder = folderDialog.SelectedPath;
                }

                // Two sources with the same file name get a numbered suffix so each has its own
                // target path.
                var usedTargetPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // For example, two URLs both ending in cat.png give RalroVel_cat.png; the first
                // keeps it and the second becomes RalroVel_cat_1.png. The suffix restarts at 1 for
                // each source, so a third match finds _1 taken and gets _2. The set ignores case,
                // matching how Windows file names compare.
                var saveRequests = uniqueSources
                .Select(source =>
                {
                    var mediaType = MediaTypeMapper.GetFromUrl(source);
                    var fileName = BuildMediaFileName(source, mediaType);
                    var targetPath = Path.Combine(targetFolder, fileName);
                    var suffix = 1;
                    while (!usedTargetPaths.Add(targetPath))
                    {
                        targetPath = Path.Combine(
                            targetFolder,
                            $"{Path.GetFileNameWithoutExtension(fileName)}_{suffix++}{Path.GetExtension(fileName)}");
                    }

                    return new
                    {
                        Source = source,
                        TargetPath = targetPath
                    };
                })
                .ToList();

                // saveRequests was materialised by ToList, so this count and the loop see the same
                // paths; enumerating the query again would rerun the lambda against the already
                // filled set and suffix every name.
                var existingFilesCount = saveRequests.Count(item => File.Exists(item.TargetPath));

                // One answer covers all clashes: No skips every target that already exists and
                // saves only the rest.
                var overwriteExisting = true;

                if (existingFilesCount > 0)
                {
                    var result = MessageBox.Show(
                        $"Overwrite {existingFilesCount} file(s) in this folder?",
                        "Overwrite files",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Warning);

                    overwriteExisting = result == MessageBoxResult.Yes;
                }

                var successCount = 0;

                foreach (var request in saveRequests)
                {
                    // Checked before each file, so cancelling stops before the next item; the
                    // exception lands in the outer handler.
                    ct.ThrowIfCancellationRequested();

                    if (File.Exists(request.TargetPath) && !overwriteExisting)
                        continue;

                    // Web sources are downloaded; everything else, including file: URIs and plain
                    // paths, is copied from disk.
                    var isWebUrl = IsWebUrl(request.Source, out var uri);
                    bool saveResult;

                    if (isWebUrl == true && uri is not null)
                    {
                        // DownloadFileAsync throws rather than returning false on network errors,
                        // so one such download ends the loop and the method returns false.
                        saveResult = await DownloadFileAsync(uri, request.TargetPath, ct);
                    }
                    else
                    {
                        saveResult = SaveFileOnDisk(request.Source, request.TargetPath);
                    }

                    if (saveResult)
                    {
                        successCount++;
                    }
                }

                return successCount > 0;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Kinds other than image, video, 3D model and splats return false before any dialog is
        /// shown.
        /// </summary>
        public async Task<bool> SaveMedia(string source, CancellationToken ct = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(source))
                    return false;

                var mediaType = MediaTypeMapper.GetFromUrl(source);

                string dialogTitle;
                string filter;

                if (mediaType.Kind == MediaKind.Image)
                {
                    dialogTitle = "Save image";
                    filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files|*.*";
                }
                else if (mediaType.Kind == MediaKind.Video)
                {
                    dialogTitle = "Save video";
                    filter = "Video|*.mp4;*.mov;*.mkv;*.webm|All files|*.*";
                }
                else if(mediaType.Kind == MediaKind.Model3d)
                {
                    dialogTitle = "Save 3d model";
                    filter = "3D models|*.glb;*.obj;*.fbx|All files|*.*";
                }
                else if(mediaType.Kind == MediaKind.Splats)
                {
                    dialogTitle = "Save splats";
                    filter = "Splats|*.spz|All files|*.*";
                }
                else
                {
                    return false;
                }

                var saveFileName = BuildMediaFileName(source, mediaType);

                // OverwritePrompt makes the dialog ask before an existing file is chosen, so the
                // copy and download below overwrite without asking again; AddExtension appends
                // DefaultExt to a name typed without one.
                var dialog = new SaveFileDialog
                {
                    Title = dialogTitle,
                    FileName = saveFileName,
                    DefaultExt = mediaType.Extension,
                    Filter = filter,
                    AddExtension = true,
                    CheckPathExists = true,
                    OverwritePrompt = true,
                };

                if (dialog.ShowDialog() != true)
                    return false;

                // ShowDialog returned a nullable bool above, and both false and null were treated
                // as cancelled; from here dialog.FileName is the confirmed target.
                var isWebUrl =  IsWebUrl(source, out var uri);

                if (isWebUrl == true && uri is not null)
                {
                    return await DownloadFileAsync(uri, dialog.FileName, ct);
                }
                else
                {
                    return SaveFileOnDisk(source, dialog.FileName);
                }

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies an existing local file over whatever is at targetPath, creating missing folders;
        /// blank paths, a missing source or any I/O exception give false.
        /// </summary>
        private bool SaveFileOnDisk(string sourcePath, string targetPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath) ||
                    string.IsNullOrWhiteSpace(targetPath))
                {
                    return false;
                }

                if (!File.Exists(sourcePath))
                {
                    return false;
                }

                var directory = Path.GetDirectoryName(targetPath);
                if (!string.IsNullOrWhiteSpace(directory) &&
                    !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.Copy(sourcePath, targetPath, overwrite: true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false only for a non-success status, before any file is created; network,
        /// cancellation and file errors propagate to the caller.
        /// </summary>
        private async Task<bool> DownloadFileAsync(
            Uri uri,
            string targetPath,
            CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            // ResponseHeadersRead returns once the headers arrive, so the body is read below as a
            // stream instead of being buffered in memory first.
            using var response = await _httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                ct);

            if (!response.IsSuccessStatusCode)
                return false;

            var directory = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(directory) &&
                !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await using var input = await response.Content.ReadAsStreamAsync(ct);

            await using var output = new FileStream(
                targetPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: BufferSize,
                useAsync: true);

            var buffer = new byte[BufferSize];
            int read;

            // ReadAsync returns 0 only at the end of the stream; each chunk writes just the bytes
            // read, which can be fewer than the buffer.
            while ((read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
            }

            return true;
        }

        /// <summary>
        /// A Windows path such as C:\media\cat.png also parses as an absolute URI, but with the
        /// file scheme, so it is rejected here and handled as a local path.
        /// </summary>
        private static bool IsWebUrl(string source, out Uri? uri)
        {
            uri = null;

            if (!Uri.TryCreate(source, UriKind.Absolute, out var parsedUri))
                return false;

            if (parsedUri.Scheme != Uri.UriSchemeHttp &&
                parsedUri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            uri = parsedUri;
            return true;
        }

        /// <summary>
        /// Prefixes the source name, for example "cat.png" becomes "RalroVel_cat.png". If no name
        /// can be taken, the current time is used, as in "RalroVel_20240101_120000.png".
        /// </summary>
        private static string BuildMediaFileName(string source, MediaTypeInfo mediaType)
        {
            var sourceFileName = GetFileName(source);

            if (string.IsNullOrWhiteSpace(sourceFileName))
            {
                var ext = mediaType.Extension;
                return $"RalroVel_{DateTime.Now:yyyyMMdd_HHmmss}{ext}";
            }

            return $"RalroVel_{sourceFileName}"; ;
        }

        private static string? GetFileName(string source)
        {
            if (IsWebUrl(source, out var uri))
                return Path.GetFileName(uri!.LocalPath);

            return Path.GetFileName(source);
        }
    }
}
