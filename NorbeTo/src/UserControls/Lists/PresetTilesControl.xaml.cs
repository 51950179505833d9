/*
 * Mirrors ItemsSource into DisplayItems, an observable list of ContentPresenter tiles, optionally
 * led by an add tile whose content is a shared placeholder object. Collection change notifications
 * are applied by index, shifted by one when the add tile is shown, and anything the handler cannot
 * map triggers a full rebuild. Containers are cached per item by reference, so rebuilds reuse
 * existing presenters, and a template change reapplies templates to every cached and displayed
 * container. Thumbnails are resolved and decoded on the thread pool, shared across borders through
 * a per-source task cache, and painted as a frozen ImageBrush.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeTo.UserControls.Lists
{
    public partial class PresetTilesControl : UserControl
    {
        /// <summary>
        /// Both caches stop growing at these sizes; when full, one entry is evicted before a new
        /// one is added.
        /// </summary>
        private const int ThumbnailCacheCapacity = 128;
        private const int TileCacheCapacity = 128;

        /// <summary>
        /// Sentinel used as the add tile's Content; it is recognised only by reference.
        /// </summary>
        private static readonly object AddPlaceholder = new();
        /// <summary>
        /// Holds tasks rather than bitmaps, so borders asking for the same source while it loads
        /// share one load. Ordinal keys make sources that differ only in case distinct.
        /// </summary>
        private readonly Dictionary<string, Task<BitmapSource?>> _thumbnailLoads = new(StringComparer.Ordinal);
        /// <summary>
        /// Reference comparison gives each item object its own container even if the items override
        /// Equals.
        /// </summary>
        private readonly Dictionary<object, ContentPresenter> _tileContainers = new(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// True while RebuildDisplayItems runs, so Add notifications raised during the rebuild do
        /// not insert tiles twice.
        /// </summary>
        private bool _isRebuilding;

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(PresetTilesControl),
                new PropertyMetadata(null, OnItemsSourceChanged));

        public static readonly DependencyProperty ShowAddTileProperty =
            DependencyProperty.Register(nameof(ShowAddTile), typeof(bool), typeof(PresetTilesControl),
                new PropertyMetadata(false, OnShowAddTileChanged));

        public static readonly DependencyProperty AddTileCommandProperty =
            DependencyProperty.Register(nameof(AddTileCommand), typeof(ICommand), typeof(PresetTilesControl));

        public static readonly DependencyProperty ItemCommandProperty =
            DependencyProperty.Register(nameof(ItemCommand), typeof(ICommand), typeof(PresetTilesControl));

        public static readonly DependencyProperty AppendItemCommandProperty =
            DependencyProperty.Register(nameof(AppendItemCommand), typeof(ICommand), typeof(PresetTilesControl));

        public static readonly DependencyProperty ColumnsProperty =
            DependencyProperty.Register(nameof(Columns), typeof(int), typeof(PresetTilesControl),
                new PropertyMetadata(4));

        public static readonly DependencyProperty TileWidthProperty =
            DependencyProperty.Register(nameof(TileWidth), typeof(double), typeof(PresetTilesControl),
                new PropertyMetadata(90.0));

        public static readonly DependencyProperty TileHeightProperty =
            DependencyProperty.Register(nameof(TileHeight), typeof(double), typeof(PresetTilesControl),
                new PropertyMetadata(98.0));

        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register(nameof(ImageHeight), typeof(double), typeof(PresetTilesControl),
                new PropertyMetadata(60.0));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(PresetTilesControl),
                new PropertyMetadata(null, OnTemplatesChanged));

        public static readonly DependencyProperty AddTileTemplateProperty =
            DependencyProperty.Register(nameof(AddTileTemplate), typeof(DataTemplate), typeof(PresetTilesControl),
                new PropertyMetadata(null, OnTemplatesChanged));

        public static readonly DependencyProperty EditItemCommandProperty =
            DependencyProperty.Register(nameof(EditItemCommand), typeof(ICommand), typeof(PresetTilesControl));

        public static readonly DependencyProperty DeleteItemCommandProperty =
            DependencyProperty.Register(nameof(DeleteItemCommand), typeof(ICommand), typeof(PresetTilesControl));

        /// <summary>
        /// Display index = source index + this offset, because the add tile occupies index 0 when
        /// shown.
        /// </summary>
        private int GetItemsOffset() => ShowAddTile ? 1 : 0;

        /// <summary>
        /// Tiles in display order; index 0 is the add tile whenever ShowAddTile is true.
        /// </summary>
        public ObservableCollection<ContentPresenter> DisplayItems { get; } = new();

        /// <summary>
        /// Defaults are ShowAddTile false and ItemsSource null, so these calls leave DisplayItems
        /// empty until the properties are set.
        /// </summary>
        public PresetTilesControl()
        {
            InitializeComponent();
            ApplyTemplates();
            RebuildDisplayItems();
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public bool ShowAddTile
        {
            get => (bool)GetValue(ShowAddTileProperty);
            set => SetValue(ShowAddTileProperty, value);
        }

        public ICommand AddTileCommand
        {
            get => (ICommand)GetValue(AddTileCommandProperty);
            set => SetValue(AddTileCommandProperty, value);
        }

        public ICommand ItemCommand
        {
            get => (ICommand)GetValue(ItemCommandProperty);
            set => SetValue(ItemCommandProperty, value);
        }

        public ICommand AppendItemCommand
        {
            get => (ICommand)GetValue(AppendItemCommandProperty);
            set => SetValue(AppendItemCommandProperty, value);
        }

        public int Columns
        {
            get => (int)GetValue(ColumnsProperty);
            set => SetValue(ColumnsProperty, value);
        }

        public double TileWidth
        {
            get => (double)GetValue(TileWidthProperty);
            set => SetValue(TileWidthProperty, value);
        }

        public double TileHeight
        {
            get => (double)GetValue(TileHeightProperty);
            set => SetValue(TileHeightProperty, value);
        }

        public double ImageHeight
        {
            get => (double)GetValue(ImageHeightProperty);
            set => SetValue(ImageHeightProperty, value);
        }

        public DataTemplate ItemTemplate
        {
            get => (DataTemplate)GetValue(ItemTemplateProperty);
            set => SetValue(ItemTemplateProperty, value);
        }

        public DataTemplate AddTileTemplate
        {
            get => (DataTemplate)GetValue(AddTileTemplateProperty);
            set => SetValue(AddTileTemplateProperty, value);
        }

        public ICommand EditItemCommand
        {
            get => (ICommand)GetValue(EditItemCommandProperty);
            set => SetValue(EditItemCommandProperty, value);
        }

        public ICommand DeleteItemCommand
        {
            get => (ICommand)GetValue(DeleteItemCommandProperty);
            set => SetValue(DeleteItemCommandProperty, value);
        }

        /// <summary>
        /// Only a Ctrl+click on a card runs the append command; a plain click passes through
        /// untouched.
        /// </summary>
        private void PresetCard_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) != ModifierKeys.Control)
                return;

            ExecuteAppendItemCommand((sender as FrameworkElement)?.DataContext, e);
        }

        private void AppendPromptButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ExecuteAppendItemCommand((sender as FrameworkElement)?.DataContext, e);
        }

        /// <summary>
        /// The event is marked handled only after the command actually runs, so an unavailable
        /// command leaves the click to other handlers.
        /// </summary>
        private void ExecuteAppendItemCommand(object? parameter, MouseButtonEventArgs e)
        {
            if (AppendItemCommand?.CanExecute(parameter) != true)
                return;

            AppendItemCommand.Execute(parameter);
            e.Handled = true;
        }

        private DataTemplate ResolvedItemTemplate => ItemTemplate ?? (DataTemplate)Resources["DefaultItemTemplate"];
        private DataTemplate ResolvedAddTileTemplate => AddTileTemplate ?? (DataTemplate)Resources["DefaultAddTileTemplate"];

        /// <summary>
        /// Moves the subscription from the old collection to the new one so changes in a detached
        /// collection no longer affect the tiles. A source without change notification is shown
        /// only as of this rebuild.
        /// </summary>
        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (PresetTilesControl)d;
            if (e.OldValue is INotifyCollectionChanged oldObservable)
                oldObservable.CollectionChanged -= control.Items_CollectionChanged;
            if (e.NewValue is INotifyCollectionChanged newObservable)
                newObservable.CollectionChanged += control.Items_CollectionChanged;

            control.RebuildDisplayItems();
        }

        private static void OnShowAddTileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PresetTilesControl)d).RebuildDisplayItems();
        }

        private static void OnTemplatesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PresetTilesControl)d).ApplyTemplates();
        }

        /// <summary>
        /// Applies single changes in place where positions are known and falls back to
        /// RebuildDisplayItems otherwise.
        /// </summary>
        private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (_isRebuilding) return;
                    if (ShowAddTile)
                    {
                        // Restores the add tile at index 0 if it is missing before items are
                        // positioned relative to it.
                        if (DisplayItems.Count == 0 || !ReferenceEquals(DisplayItems[0].Content, AddPlaceholder))
                            DisplayItems.Insert(0, GetTileContainer(AddPlaceholder));
                    }
                    var offset = GetItemsOffset();
                    // Example: with the add tile shown, an item added at source index 2 goes to
                    // display index 3. An unknown index (-1) appends at the end, and the clamp
                    // below keeps Insert in range.
                    var insertPos = e.NewStartingIndex >= 0
                        ? e.NewStartingIndex + offset
                        : DisplayItems.Count;
                    foreach (var item in e.NewItems!)
                        if (item is not null)
                        {
                            if (insertPos > DisplayItems.Count) insertPos = DisplayItems.Count;
                            DisplayItems.Insert(insertPos++, GetTileContainer(item));
                        }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    // Tiles are found by Content reference instead of OldStartingIndex; an item
                    // with no tile is ignored.
                    foreach (var item in e.OldItems!)
                        if (item is not null)
                        {
                            var tile = DisplayItems.FirstOrDefault(tile => ReferenceEquals(tile.Content, item));
                            if (tile is not null)
                                DisplayItems.Remove(tile);
                        }
                    break;
                case NotifyCollectionChangedAction.Replace:
                {
                    var replaceOffset = GetItemsOffset();
                    var replaceIdx = e.NewStartingIndex >= 0
                        ? e.NewStartingIndex + replaceOffset
                        : -1;
                    // Only a single non-null replacement at a valid index is patched in place;
                    // multi-item or null replacements rebuild, and the rebuild skips nulls.
                    if (replaceIdx >= 0 && replaceIdx < DisplayItems.Count && e.NewItems?.Count == 1 && e.NewItems[0] is not null)
                    {
                        var newItem = e.NewItems[0];
                        DisplayItems[replaceIdx] = GetTileContainer(newItem);
                    }
                    else
                    {
                        RebuildDisplayItems();
                    }
                    break;
                }
                case NotifyCollectionChangedAction.Move:
                    // Example: with the add tile shown, a source move from 0 to 2 moves display
                    // tiles 1 to 3.
                    if (e.OldItems?.Count == 1 && e.OldStartingIndex >= 0 && e.NewStartingIndex >= 0)
                    {
                        var moveOffset = GetItemsOffset();
                        DisplayItems.Move(e.OldStartingIndex + moveOffset, e.NewStartingIndex + moveOffset);
                    }
                    else
                    {
                        RebuildDisplayItems();
                    }
                    break;
                case NotifyCollectionChangedAction.Reset:
                default:
                    RebuildDisplayItems();
                    break;
            }
        }

        /// <summary>
        /// Clears and refills from ItemsSource, skipping nulls. Containers come from the cache, so
        /// items already shown keep their presenters; the finally block resets the flag even if
        /// enumeration throws.
        /// </summary>
        private void RebuildDisplayItems()
        {
            _isRebuilding = true;
            try
            {
                DisplayItems.Clear();
                if (ShowAddTile)
                    DisplayItems.Add(GetTileContainer(AddPlaceholder));
                if (ItemsSource is not null)
                {
                    foreach (var item in ItemsSource)
                    {
                        if (item is not null)
                            DisplayItems.Add(GetTileContainer(item));
                    }
                }
            }
            finally
            {
                _isRebuilding = false;
            }
        }

        /// <summary>
        /// Runs for a border whose Tag holds the thumbnail source. Binding-update events for any
        /// other property are ignored, as are borders not loaded. A blank source or an unavailable
        /// resolver clears the background.
        /// </summary>
        private async void Thumbnail_Updated(object sender, RoutedEventArgs e)
        {
            if (sender is not Border {IsLoaded: true} border)
                return;
            if (e is System.Windows.Data.DataTransferEventArgs dataEvent &&
                !ReferenceEquals(dataEvent.Property, FrameworkElement.TagProperty))
                return;

            var source = border.Tag as string;
            if (string.IsNullOrWhiteSpace(source)
                || Application.Current is not App app
                || app.Services.GetService(typeof(Core.Services.Abstractions.IFileResolver)) is not Core.Services.Abstractions.IFileResolver resolver)
            {
                border.Background = null;
                return;
            }

            if (!_thumbnailLoads.TryGetValue(source, out var load))
            {
                // When the cache is full, the first key the dictionary enumerates is dropped to
                // make room.
                if (_thumbnailLoads.Count >= ThumbnailCacheCapacity)
                    _thumbnailLoads.Remove(_thumbnailLoads.Keys.First());

                // Task.Run starts the load on the thread pool; the task is cached before it
                // completes, so concurrent requests await the same task.
                load = Task.Run(() => LoadThumbnailAsync(source, resolver));
                _thumbnailLoads.Add(source, load);
            }

            // The old background is cleared only while the load is still pending, so a cached
            // success repaints without a blank frame.
            if (!load.IsCompletedSuccessfully)
                border.Background = null;

            // Resumes on the UI thread. Tag is checked again because during the wait the border
            // may have been unloaded or rebound to a different source.
            var image = await load;
            if (border.IsLoaded && border.Tag as string == source)
            {
                if (image is null)
                {
                    border.Background = null;
                }
                else if (border.Background is not ImageBrush brush || !ReferenceEquals(brush.ImageSource, image))
                {
                    var imageBrush = new ImageBrush(image)
                    {
                        Stretch = Stretch.UniformToFill,
                        AlignmentX = AlignmentX.Center,
                        AlignmentY = AlignmentY.Center
                    };
                    imageBrush.Freeze();
                    border.Background = imageBrush;
                }
            }

            // A null result is removed, but only if the cache still holds this same task, so a
            // later update retries. Successful bitmaps stay until evicted.
            if (image is null && _thumbnailLoads.TryGetValue(source, out var currentLoad) && ReferenceEquals(currentLoad, load))
                _thumbnailLoads.Remove(source);
        }

        /// <summary>
        /// Every exception becomes null, so the awaiting handler never throws; a file that fails to
        /// resolve also yields null.
        /// </summary>
        private static async Task<BitmapSource?> LoadThumbnailAsync(
            string source,
            Core.Services.Abstractions.IFileResolver resolver)
        {
            try
            {
                var file = await resolver.ResolveAsync(source, Domain.MediaKind.Image).ConfigureAwait(false);
                return file is null
                    ? null
                    : await Core.Utils.ImageProcessing
                        .LoadBitmapFromUriAsync(new Uri(file.LocalPath, UriKind.Absolute))
                        .ConfigureAwait(false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the cached container for the item if one exists; otherwise it builds one with
        /// the add-tile or item template, chosen by identity with the placeholder.
        /// </summary>
        private ContentPresenter GetTileContainer(object item)
        {
            if (_tileContainers.TryGetValue(item, out var cached))
                return cached;

            var container = new ContentPresenter
            {
                Content = item,
                ContentTemplate = ReferenceEquals(item, AddPlaceholder) ? ResolvedAddTileTemplate : ResolvedItemTemplate
            };

            // When full, the first cached container that is not currently displayed is evicted. A
            // default entry has a null key, so nothing is removed if all cached containers are
            // shown.
            if (_tileContainers.Count >= TileCacheCapacity)
            {
                var stale = _tileContainers.FirstOrDefault(entry => !DisplayItems.Contains(entry.Value)).Key;
                if (stale is not null)
                    _tileContainers.Remove(stale);
            }

            // If nothing could be evicted, the new container is returned uncached, and a later
            // call for the same item creates another one.
            if (_tileContainers.Count < TileCacheCapacity)
                _tileContainers.Add(item, container);

            return container;
        }

        /// <summary>
        /// Covers cached containers plus displayed ones that were never cached; Distinct stops a
        /// container that is in both lists from being handled twice.
        /// </summary>
        private void ApplyTemplates()
        {
            foreach (var container in _tileContainers.Values.Concat(DisplayItems).Distinct())
            {
                container.ContentTemplate = ReferenceEquals(container.Content, AddPlaceholder)
                    ? ResolvedAddTileTemplate
                    : ResolvedItemTemplate;
            }
        }
    }
}
