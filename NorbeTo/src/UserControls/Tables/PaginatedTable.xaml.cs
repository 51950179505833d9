/*
 * Builds a table by hand from a list of column descriptions and an enumerable of items. A header
 * Grid gets one text cell per column, and a panel gets one Grid per item, whose cells come from
 * each column's template or text binding. The Loaded handler subscribes to collection change
 * notifications and builds everything. Later ItemsSource replacements and collection changes
 * rebuild only the data rows and recompute the item count and HasItems, and Unloaded detaches the
 * handler. Paging values and commands are stored for binding, and no code here slices the items by
 * page.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

using TextBlock = Wpf.Ui.Controls.TextBlock;

namespace NorbeTo.UserControls.Tables
{
    [ContentProperty(nameof(Columns))]
    public partial class PaginatedTable : UserControl
    {
        public PaginatedTable()
        {
            // Columns has no setter, so the list must be created in the constructor. As the
            // content property, it receives the columns written inside the control in markup.
            Columns = [];
            InitializeComponent();

            // Loaded can be raised more than once for the same instance, so the handler is removed
            // before it is added, leaving exactly one subscription. The table is then built from
            // the Columns and ItemsSource present at that moment.
            Loaded += (_, _) =>
            {
                if (ItemsSource is INotifyCollectionChanged collection)
                {
                    collection.CollectionChanged -= OnCollectionChanged;
                    collection.CollectionChanged += OnCollectionChanged;
                }
                BuildTable();
            };
            // Detaching here stops a live collection from rebuilding rows of an unloaded table;
            // the next Loaded reattaches it.
            Unloaded += (_, _) =>
            {
                if (ItemsSource is INotifyCollectionChanged collection)
                    collection.CollectionChanged -= OnCollectionChanged;
            };
        }

        /// <summary>
        /// This is the only path that rebuilds the header, and it runs only from Loaded. Columns
        /// changed after loading therefore appear in rebuilt data rows but not in the header until
        /// the next Loaded.
        /// </summary>
        private void BuildTable()
        {
            BuildHeaderRow();
            BuildDataRows();
            UpdateItemsState();
        }

        /// <summary>
        /// Построение строки заголовков
        /// </summary>
        private void BuildHeaderRow()
        {
            // Both the definitions and the children are cleared, so a repeated Loaded replaces the
            // header instead of appending a second set of columns.
            HeaderGrid.ColumnDefinitions.Clear();
            HeaderGrid.Children.Clear();

            for (var i = 0; i < Columns.Count; i++)
            {
                var column = Columns[i];

                HeaderGrid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = column.Width
                });

                var header = new TextBlock
                {
                    Text = column.Header,
                    FontSize = 11,
                    HorizontalAlignment = column.HeaderAlignment,
                };
                // A resource reference rather than a one-time lookup, so the header color follows
                // later changes to that resource.
                header.SetResourceReference(ForegroundProperty, "TextFillColorSecondaryBrush");

                Grid.SetColumn(header, i);
                HeaderGrid.Children.Add(header);
            }
        }

        /// <summary>
        /// Построение строк данных
        /// </summary>
        private void BuildDataRows()
        {
            // Every call discards all rows and recreates them, so a single added item costs a
            // rebuild of the whole list.
            RowsPanel.Children.Clear();

            // A null source leaves the panel empty, and UpdateItemsState then reports 0.
            if (ItemsSource is null)
                return;

            foreach (var item in ItemsSource)
            {
                // Each row is its own Grid with the header's column widths. Star and pixel widths
                // resolve alike when a row and the header share the same width, while Auto widths
                // size to each row's own content.
                var row = new Grid { Margin = new Thickness(0, 8, 0, 8) };

                for (var i = 0; i < Columns.Count; i++)
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = Columns[i].Width });

                for (var i = 0; i < Columns.Count; i++)
                {
                    var column = Columns[i];
                    FrameworkElement? cellElement = null;

                    // Приоритет: шаблон > биндинг
                    if (column.CellTemplate is not null)
                    {
                        // LoadContent creates a fresh element tree for each cell. If the
                        // template's root is not a FrameworkElement, this yields null and the cell
                        // is left out.
                        cellElement = column.CellTemplate.LoadContent() as FrameworkElement;
                        if (cellElement is not null)
                            cellElement.DataContext = item;
                    }
                    else if (column.Binding is not null)
                    {
                        // The column's single BindingBase is applied to every row; each SetBinding
                        // creates its own expression against that row's item as DataContext.
                        var textBlock = new TextBlock
                        {
                            DataContext = item,
                            HorizontalAlignment = column.ContentAlignment,
                        };
                        textBlock.SetBinding(TextBlock.TextProperty, column.Binding);
                        cellElement = textBlock;
                    }

                    // A column with neither a template nor a binding produces no element, but its
                    // ColumnDefinition still reserves the width.
                    if (cellElement is not null)
                    {
                        cellElement.VerticalAlignment = VerticalAlignment.Center;
                        Grid.SetColumn(cellElement, i);
                        row.Children.Add(cellElement);
                    }
                }

                RowsPanel.Children.Add(row);
            }
        }

        // --- Колонки ---
        public List<TableColumn> Columns { get; }

        // --- ItemsSource ---
        /// <summary>
        /// Идет ли получение элементов
        /// </summary>
        public static readonly DependencyProperty IsItemsLoadingProperty =
            DependencyProperty.Register(nameof(IsItemsLoading), typeof(bool), typeof(PaginatedTable), new PropertyMetadata(false));

        public bool IsItemsLoading
        {
            get => (bool)GetValue(IsItemsLoadingProperty);
            set => SetValue(IsItemsLoadingProperty, value);
        }

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(IEnumerable),
                typeof(PaginatedTable),
                new PropertyMetadata(null, OnItemsSourceChanged));

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not PaginatedTable control)
                return;

            // The old collection is always detached. The new one is attached only while loaded,
            // matching Unloaded, so an unloaded table holds no subscription; before loading, the
            // Loaded handler attaches it.
            if (e.OldValue is INotifyCollectionChanged oldCollection)
                oldCollection.CollectionChanged -= control.OnCollectionChanged;

            if (control.IsLoaded && e.NewValue is INotifyCollectionChanged newCollection)
                newCollection.CollectionChanged += control.OnCollectionChanged;

            // Before the first load, building is skipped here; Loaded then builds the header and
            // rows together.
            if (control.IsLoaded)
            {
                control.BuildDataRows();
                control.UpdateItemsState();
            }
        }

        /// <summary>
        /// Every kind of change (add, remove, move or reset) leads to the same full rebuild, and
        /// events arriving while unloaded are ignored.
        /// </summary>
        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (IsLoaded)
            {
                BuildDataRows();
                UpdateItemsState();
            }
        }

        public IEnumerable ItemsSource
        {
            get => (IEnumerable)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        // --- Пагинация (признак) ---
        /// <summary>
        /// Количество элементов на странице
        /// </summary>
        public static readonly DependencyProperty PageSizeProperty =
            DependencyProperty.Register(nameof(PageSize), typeof(int), typeof(PaginatedTable), new PropertyMetadata(10));
        /// <summary>
        /// PageSize (10), TotalItems (0) and CurrentPage (1) are only stored; every item in
        /// ItemsSource gets a row regardless of them.
        /// </summary>
        public int PageSize
        {
            get => (int)GetValue(PageSizeProperty);
            set => SetValue(PageSizeProperty, value);
        }

        /// <summary>
        /// Общее количество элементов (не только на текущей странице)
        /// </summary>
        public static readonly DependencyProperty TotalItemsProperty =
            DependencyProperty.Register(nameof(TotalItems), typeof(int), typeof(PaginatedTable), new PropertyMetadata(0));
        public int TotalItems
        {
            get => (int)GetValue(TotalItemsProperty);
            set => SetValue(TotalItemsProperty, value);
        }

        /// <summary>
        /// Текущий номер страницы
        /// </summary>
        public static readonly DependencyProperty CurrentPageProperty =
            DependencyProperty.Register(nameof(CurrentPage), typeof(int), typeof(PaginatedTable), new PropertyMetadata(1));
        public int CurrentPage
        {
            get => (int)GetValue(CurrentPageProperty);
            set => SetValue(CurrentPageProperty, value);
        }

        private void UpdateItemsState()
        {
            // Counts by enumerating the whole source. For example, a three-item list gives 3 and
            // HasItems true, while null or an empty source gives 0 and false.
            DisplayedItemsCount = ItemsSource?.Cast<object>().Count() ?? 0;
            HasItems = DisplayedItemsCount > 0;
        }

        /// <summary>
        /// Количество элементов на текущей странице
        /// </summary>
        public static readonly DependencyProperty DisplayedItemsCountProperty =
            DependencyProperty.Register(nameof(DisplayedItemsCount), typeof(int), typeof(PaginatedTable), new PropertyMetadata(0));
        /// <summary>
        /// Both paging commands are registered without metadata, so they are null until bound.
        /// </summary>
        public static readonly DependencyProperty PreviousCommandProperty =
            DependencyProperty.Register(nameof(PreviousCommand), typeof(ICommand), typeof(PaginatedTable));
        public static readonly DependencyProperty NextCommandProperty =
            DependencyProperty.Register(nameof(NextCommand), typeof(ICommand), typeof(PaginatedTable));
        /// <summary>
        /// Defaults to "No data available" when no text is set.
        /// </summary>
        public static readonly DependencyProperty EmptyTextProperty =
            DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(PaginatedTable), new PropertyMetadata("No data available"));
        public static readonly DependencyProperty HasItemsProperty =
            DependencyProperty.Register(nameof(HasItems), typeof(bool), typeof(PaginatedTable), new PropertyMetadata(false));

        public int DisplayedItemsCount
        {
            get => (int)GetValue(DisplayedItemsCountProperty);
            private set => SetValue(DisplayedItemsCountProperty, value);
        }

        public ICommand PreviousCommand
        {
            get => (ICommand)GetValue(PreviousCommandProperty);
            set => SetValue(PreviousCommandProperty, value);
        }

        public ICommand NextCommand
        {
            get => (ICommand)GetValue(NextCommandProperty);
            set => SetValue(NextCommandProperty, value);
        }

        public string EmptyText
        {
            get => (string)GetValue(EmptyTextProperty);
            set => SetValue(EmptyTextProperty, value);
        }

        public bool HasItems
        {
            get => (bool)GetValue(HasItemsProperty);
            private set => SetValue(HasItemsProperty, value); // внутренний слой управляет
        }
    }
}
