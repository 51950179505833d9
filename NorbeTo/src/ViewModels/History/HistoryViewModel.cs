/*
 * Loads the user's generation history from the server in pages of 20, optionally filtered by media
 * kind, into an observable collection that a presenter service is attached to. Load and
 * LoadIfNeeded fetch a first page that replaces the list, LoadMore appends older items using the
 * oldest loaded item's creation time as the cursor, and a filter change reloads only once the
 * first load has run. A request version counter shared by all fetches lets a newer replace discard
 * late responses from earlier requests. Opening an item's details marks the state to survive the
 * next page unload; any other unload clears items and filter.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using NorbeTo.Core;
using NorbeTo.Core.ExternalClients.Server;
using NorbeTo.Core.ImageGeneration.Dto;
using NorbeTo.Domain;
using NorbeTo.Domain.ImageGeneration;
using NorbeTo.Extensions;
using NorbeTo.Messages;
using NorbeTo.Services.Files;
using NorbeTo.Services.Generation;
using NorbeTo.Views.Pages;
using NorbeTo.Views.Pages.History;
using NorbeTo.Views.Windows;
using System.IO;
using Wpf.Ui;
using Wpf.Ui.Abstractions;

namespace NorbeTo.ViewModels.History
{
    public partial class HistoryViewModel : ViewModelBase
    {
        /// <summary>
        /// Replace clears the list before adding the page and advances the request version; Append
        /// keeps existing items.
        /// </summary>
        private enum HistoryLoadMode
        {
            Append = 0,
            Replace = 1
        }

        /// <summary>
        /// Set once a Load finishes without throwing, even if the server call failed; it gates
        /// LoadIfNeeded and filter-driven reloads, and ResetState clears it.
        /// </summary>
        private bool _isInitialized;
        private bool _preserveStateOnNextUnload;
        /// <summary>
        /// Only replace loads advance this, but appends compare against it too, so an append
        /// answered after a newer replace is also dropped.
        /// </summary>
        private int _historyRequestVersion;

        private readonly ServerHttpClient _httpClient;
        private readonly INavigationViewPageProvider _pageService;
        private readonly IFilesSaver _filesSaver;
        private readonly INavigationService _navigationService;
        private readonly IGenerationHistoryPresenterService _historyPresenter;

        private const int PageSize = 20;
        private const int SkeletonImagesCount = 12;
        private const int ImagesBlockPaddingPx = 4;
        /// <summary>
        /// Lower bound for a tile's width and the unit used by PanelWidth to decide how many tiles
        /// fit in a row.
        /// </summary>
        private const int MinImageWidthPx = 250;

        [ObservableProperty]
        private ObservableCollection<HistoryMediaFilterOption> _mediaFilters = new()
        {
            new() { DisplayName = "All", MediaKind = null },
            new() { DisplayName = "Image", MediaKind = MediaKind.Image },
            new() { DisplayName = "Video", MediaKind = MediaKind.Video },
            new() { DisplayName = "3d Model", MediaKind = MediaKind.Model3d },
            new() { DisplayName = "3d World", MediaKind = MediaKind.Splats }
        };

        [ObservableProperty]
        private HistoryMediaFilterOption _selectedMediaFilter;

        [ObservableProperty]
        private bool _isLoading;

        /// <summary>
        /// Holds only the most recently received page, whose HasMore and RemainingCount drive
        /// CanLoadMore.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanLoadMore))]
        private KeySetPaginatedResult<InferenceWorkflowItem>? _historyResult;

        private int panelWidth;

        [ObservableProperty]
        private int imgWidth = MinImageWidthPx;

        [ObservableProperty]
        private ObservableCollection<InferenceWorkflowItem> _imageCollection;

        /// <summary>
        /// Twelve placeholder strings, "0" to "11", standing in for tiles while content loads.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _skeletonObjects =
            new(Enumerable.Range(0, SkeletonImagesCount).Select(e => e.ToString()));

        [EditorBrowsable(EditorBrowsableState.Never)]
        public HistoryViewModel(
            ServerHttpClient serverHttpClient,
            INavigationViewPageProvider pageService,
            IFilesSaver filesSaver,
            INavigationService navigationService,
            IGenerationHistoryPresenterService historyPresenter)
        {
            _httpClient = serverHttpClient;
            _pageService = pageService;
            _navigationService = navigationService;
            _filesSaver = filesSaver;
            _historyPresenter = historyPresenter ?? throw new ArgumentNullException(nameof(historyPresenter));
            _imageCollection = new ObservableCollection<InferenceWorkflowItem>();
            // The presenter is given this exact instance; the class only clears and adds to it
            // afterwards, so the presenter keeps seeing every change.
            _historyPresenter.Attach(_imageCollection);
            // This assignment runs OnSelectedMediaFilterChanged, but _isInitialized is still
            // false, so no fetch starts here.
            SelectedMediaFilter = MediaFilters.First();
            // A reload message always runs a full Load, even before the page has initialised.
            WeakReferenceMessenger.Default.Register<HistoryReloadRequestedMessage>(this, async (_, _) => await Load());
        }

        /// <summary>
        /// Splits the leftover width evenly across the tiles in a row, less padding. Example: 800
        /// gives 3 tiles, remainder 50, so ImgWidth = 250 + 16 - 4 = 262. Widths under 250,
        /// including zero or negative, fall back to 250.
        /// </summary>
        public int PanelWidth
        {
            get => panelWidth;
            set
            {
                panelWidth = value;
                var countImagesInRow = value / MinImageWidthPx;
                if (countImagesInRow <= 0)
                {
                    ImgWidth = MinImageWidthPx;
                    return;
                }
                var remainder = value % MinImageWidthPx;
                ImgWidth = MinImageWidthPx + remainder / countImagesInRow - ImagesBlockPaddingPx;
            }
        }

        /// <summary>
        /// IsLoading is true for the whole fetch and is cleared in finally even if the request
        /// throws, in which case _isInitialized stays false.
        /// </summary>
        public async Task Load()
        {
            try
            {
                IsLoading = true;
                await GetHistoryItems(HistoryLoadMode.Replace);
                _isInitialized = true;
            }
            finally
            {
                IsLoading = false;
            }
        }

        public Task LoadIfNeeded()
        {
            return _isInitialized ? Task.CompletedTask : Load();
        }

        /// <summary>
        /// False before the first load and after ResetState, because HistoryResult is then null.
        /// </summary>
        public bool CanLoadMore => HistoryResult != null && (HistoryResult.HasMore || HistoryResult.RemainingCount > 0);

        [RelayCommand]
        public void BrowseLocalFiles()
        {
            try
            {
                // The folder is created first so the shell has something to open; any failure,
                // including a failed shell launch, is swallowed.
                var userFilesPath = AppPaths.AppDataUserFilesPath;
                if (string.IsNullOrWhiteSpace(userFilesPath))
                    return;

                Directory.CreateDirectory(userFilesPath);
                Process.Start(new ProcessStartInfo
                {
                    FileName = userFilesPath,
                    UseShellExecute = true
                });
            }
            catch
            {
                // ignored
            }
        }

        [RelayCommand]
        public async Task LoadMore()
        {
            // With an empty list the cursor is null. LoadMore neither sets IsLoading nor advances
            // the request version.
            var oldestImage = ImageCollection.OrderBy(x => x.CreatedAt).FirstOrDefault();
            await GetHistoryItems(HistoryLoadMode.Append, oldestImage?.CreatedAt);
        }

        [RelayCommand]
        public void ItemClick(object parameter)
        {
            // Items that have not succeeded do nothing when clicked.
            if (parameter is not InferenceWorkflowItem item) return;
            if (item.Status != InferenceJobStatus.Succeeded) return;

            // Navigating away unloads this page; the flag makes that unload keep the list and
            // filter.
            PreserveStateOnce();

            // The details view model receives the item before navigation so the page has it when
            // shown.
            _pageService.GetPage<HistoryDetailsPage>().ViewModel.InferenceWorkflowItem = item;
            _navigationService.NavigateWithHierarchy(typeof(HistoryDetailsPage));
        }

        [RelayCommand]
        public async Task SaveResultMedia(string mediaUrl)
        {
            await _filesSaver.SaveMedia(mediaUrl);
        }

        [RelayCommand]
        public void UseMedia(InferenceWorkflowItem item)
        {
            if (!item.OutputMediaId.HasValue)
            {
                return;
            }

            // The message is queued on the dispatcher instead of being sent immediately, so it is
            // delivered after the navigation call has returned.
            _navigationService.Navigate(typeof(RendererPage));
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                WeakReferenceMessenger.Default.Send(new UseMediaRequestedMessage(item.OutputMediaId.Value));
            });
        }

        [RelayCommand]
        public void OpenFullscreen(string mediaUrl)
        {
            if (string.IsNullOrWhiteSpace(mediaUrl)) return;
            // The window is created later on the UI thread, owned by and centred on the main
            // window; any error while creating or showing it is ignored.
            Application.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var wnd = new FullScreenImageWindow
                    {
                        Owner = Application.Current.MainWindow,
                        LocalPath = mediaUrl,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Topmost = true
                    };
                    wnd.Show();
                }
                catch
                {
                    // ignored
                }
            });
        }

        /// <summary>
        /// Same as Load but leaves _isInitialized unchanged.
        /// </summary>
        private async Task ReloadHistoryForSelectedFilter()
        {
            try
            {
                IsLoading = true;
                await GetHistoryItems(HistoryLoadMode.Replace);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task GetHistoryItems(HistoryLoadMode loadMode, DateTime? lastCreateDate = null)
        {
            // The filter is read before any await, so the request uses the filter in effect when
            // it started.
            MediaKind? selectedMediaKind = SelectedMediaFilter?.MediaKind;
            // A replace supersedes every request started before it, so their late responses are dropped.
            if (loadMode == HistoryLoadMode.Replace)
            {
                _historyRequestVersion++;
            }
            var requestVersion = _historyRequestVersion;
            CancellationToken cancellationToken;
            try
            {
                // If CancellationTokenSource has been disposed, reading Token throws
                // ObjectDisposedException and the fetch is skipped without notice.
                cancellationToken = CancellationTokenSource.Token;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            // The HTTP call runs on the thread pool; the rest of the method continues on the
            // caller's context, where the collection is updated.
            var resultOfHistoryItems = await Task.Run(async () =>
                await _httpClient.GetHistory(lastCreateDate, PageSize, selectedMediaKind, cancellationToken));

            // Example: switching from Image to Video during an Image fetch raises the version from
            // 1 to 2, so the Image response sees 1 != 2 and is discarded.
            if (requestVersion != _historyRequestVersion)
            {
                return;
            }

            // On failure an error notification is sent, and both HistoryResult and the visible
            // list stay as they were.
            if (!resultOfHistoryItems.Succeeded)
            {
                resultOfHistoryItems.SendErrorNotificationMessage();
                return;
            }

            HistoryResult = resultOfHistoryItems.Value;

            // Clearing happens only after a successful response, so the old items stay on screen
            // until their replacement arrives.
            if (loadMode == HistoryLoadMode.Replace)
            {
                ImageCollection.Clear();
            }

            foreach (var item in HistoryResult!.Items)
            {
                ImageCollection.Add(item);
            }
        }

        /// <summary>
        /// A null selection is ignored, and before the first load the new filter is simply used by
        /// that load; the reload is fire-and-forget.
        /// </summary>
        partial void OnSelectedMediaFilterChanged(HistoryMediaFilterOption value)
        {
            if (value == null)
            {
                return;
            }

            if (!_isInitialized) return;

            _ = ReloadHistoryForSelectedFilter();
        }

        public void PreserveStateOnce()
        {
            _preserveStateOnNextUnload = true;
        }

        /// <summary>
        /// The preserve flag works once: it skips a single reset and is cleared by the unload it
        /// skipped.
        /// </summary>
        public void OnPageUnloaded()
        {
            if (_preserveStateOnNextUnload)
            {
                _preserveStateOnNextUnload = false;
                return;
            }

            ResetState();
        }

        /// <summary>
        /// Restoring the first filter can fire the filter handler, but _isInitialized is already
        /// false, so no reload is started.
        /// </summary>
        private void ResetState()
        {
            _isInitialized = false;
            HistoryResult = null;
            ImageCollection.Clear();
            SelectedMediaFilter = MediaFilters.First();
        }
    }
}
