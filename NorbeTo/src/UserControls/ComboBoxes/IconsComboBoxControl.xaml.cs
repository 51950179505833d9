/*
 * Provides a combo-box-like control that, in multi-select mode, shows a popup list whose selection
 * is kept in step with the bindable SelectedItems collection in both directions. Changes to
 * ItemsSource, to SelectedItems, or to the contents of either all go through SynchronizeSelection,
 * which copies SelectedItems into the list. User clicks flow back through
 * MultiSelectList_SelectionChanged. A shared _synchronizingSelection flag stops each direction
 * from re-triggering the other. The toggle handlers size and place the popup inside the screen's
 * work area and handle keyboard opening, closing and focus.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace NorbeTo.UserControls.ComboBoxes;

/// <summary>
/// Interaction logic for IconsComboBoxControl.xaml
/// </summary>
public partial class IconsComboBoxControl : UserControl
{
    /// <summary>
    /// Defaults to false; any change closes an open popup and resyncs the list from SelectedItems.
    /// </summary>
    public static readonly DependencyProperty IsMultiSelectProperty =
        DependencyProperty.Register(
            nameof(IsMultiSelect),
            typeof(bool),
            typeof(IconsComboBoxControl),
            new PropertyMetadata(false, OnSelectionModeChanged));

    public static readonly DependencyProperty HeaderProperty =
        DependencyProperty.Register(
            nameof(Header),
            typeof(string),
            typeof(IconsComboBoxControl),
            new PropertyMetadata("Selected items"));

    /// <summary>
    /// When a new list is assigned, the collection-changed subscription moves from the old list to
    /// the new one, and the popup list is resynced.
    /// </summary>
    public static readonly DependencyProperty SelectedItemsProperty =
        DependencyProperty.Register(
            nameof(SelectedItems),
            typeof(IList),
            typeof(IconsComboBoxControl),
            new PropertyMetadata(null, OnSelectedItemsChanged));

    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(
            nameof(ItemsSource),
            typeof(IEnumerable),
            typeof(IconsComboBoxControl),
            new PropertyMetadata(null, OnItemsSourceChanged));

    /// <summary>
    /// Binds two-way by default, so a plain binding writes changes back to its source.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(
            nameof(SelectedItem),
            typeof(object),
            typeof(IconsComboBoxControl),
            new FrameworkPropertyMetadata(
                null,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty ItemTemplateProperty =
        DependencyProperty.Register(
            nameof(ItemTemplate),
            typeof(DataTemplate),
            typeof(IconsComboBoxControl),
            new PropertyMetadata(null));

    public IconsComboBoxControl()
    {
        InitializeComponent();
        // Runs after InitializeComponent because it reads the MultiSelectList and MultiSelectPopup
        // parts created there.
        InitializeMultiSelect();
    }

    /// <summary>
    /// Set while either sync direction is writing, so selection events raised by those writes are
    /// ignored instead of echoing back.
    /// </summary>
    private bool _synchronizingSelection;

    /// <summary>
    /// Created on the first read of SelectionPreviewItems and reused afterwards, so every binding
    /// sees the same instance.
    /// </summary>
    private ReadOnlyObservableCollection<object>? _readOnlySelectionPreviewItems;

    /// <summary>
    /// Ordered mirror of the list's selected items, edited in place by RefreshSelectionPreview so
    /// bound views get incremental change notifications.
    /// </summary>
    private readonly ObservableCollection<object> _selectionPreviewItems = new();

    public ReadOnlyObservableCollection<object> SelectionPreviewItems =>
        _readOnlySelectionPreviewItems ??=
            new ReadOnlyObservableCollection<object>(_selectionPreviewItems);

    public bool IsMultiSelect
    {
        get => (bool)GetValue(IsMultiSelectProperty);
        set => SetValue(IsMultiSelectProperty, value);
    }

    public string Header
    {
        get => (string)GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public IList SelectedItems
    {
        get => (IList)GetValue(SelectedItemsProperty);
        set => SetValue(SelectedItemsProperty, value);
    }

    private void InitializeMultiSelect()
    {
        // SetCurrentValue supplies an empty collection without replacing a binding on
        // SelectedItems, and the property callback then subscribes to it.
        if (SelectedItems is null)
        {
            SetCurrentValue(SelectedItemsProperty, new ObservableCollection<object>());
        }

        UpdateMultiSelectItems();
        // Closing the popup on unload keeps it from staying open after the control leaves the
        // visual tree.
        Unloaded += (_, _) => MultiSelectPopup.SetCurrentValue(Popup.IsOpenProperty, false);
    }

    private static void OnSelectionModeChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        var control = (IconsComboBoxControl)d;
        // The null check covers a mode change that arrives before the popup part exists.
        if (control.MultiSelectPopup is not null)
        {
            control.MultiSelectPopup.SetCurrentValue(Popup.IsOpenProperty, false);
        }

        control.SynchronizeSelection();
    }

    private static void OnItemsSourceChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        var control = (IconsComboBoxControl)d;
        // CollectionChangedEventManager subscribes weakly, so the control does not keep a source
        // collection alive. The old source is unhooked before the new one is hooked, so only the
        // current source triggers resyncs.
        if (e.OldValue is INotifyCollectionChanged oldItems)
        {
            CollectionChangedEventManager.RemoveHandler(
                oldItems,
                control.SourceItems_CollectionChanged);
        }

        control.UpdateMultiSelectItems();

        if (e.NewValue is INotifyCollectionChanged newItems)
        {
            CollectionChangedEventManager.AddHandler(
                newItems,
                control.SourceItems_CollectionChanged);
        }
    }

    private static void OnSelectedItemsChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        var control = (IconsComboBoxControl)d;
        if (e.OldValue is INotifyCollectionChanged oldCollection)
        {
            CollectionChangedEventManager.RemoveHandler(
                oldCollection,
                control.SelectedItems_CollectionChanged);
        }

        if (e.NewValue is INotifyCollectionChanged newCollection)
        {
            CollectionChangedEventManager.AddHandler(
                newCollection,
                control.SelectedItems_CollectionChanged);
        }

        control.SynchronizeSelection();
    }

    /// <summary>
    /// Any add, remove or reset in either collection triggers a full resync rather than applying
    /// the single change.
    /// </summary>
    private void SourceItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        SynchronizeSelection();

    private void SelectedItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
        SynchronizeSelection();

    private void UpdateMultiSelectItems()
    {
        // The list part is null until InitializeComponent has run, so property callbacks fired
        // earlier do nothing here; the constructor calls this again afterwards.
        if (MultiSelectList is null)
        {
            return;
        }

        // Assigning a new ItemsSource can raise SelectionChanged with removed items. The flag
        // stops that event from deleting those items from SelectedItems before the resync below.
        _synchronizingSelection = true;
        try
        {
            MultiSelectList.ItemsSource = ItemsSource;
        }
        finally
        {
            _synchronizingSelection = false;
        }

        SynchronizeSelection();
    }

    private void SynchronizeSelection()
    {
        if (_synchronizingSelection || MultiSelectList is null)
        {
            return;
        }

        _synchronizingSelection = true;
        try
        {
            // The target set is the list items found in SelectedItems, in list order.
            // SelectedItems entries that are absent from the list are ignored, and a null
            // SelectedItems gives an empty target.
            var desiredItems = MultiSelectList.Items
                .Cast<object>()
                .Where(item => SelectedItems?.Contains(item) == true)
                .ToList();

            // ToArray takes a snapshot, because removing from SelectedItems while enumerating it
            // would invalidate the enumerator.
            foreach (var item in MultiSelectList.SelectedItems.Cast<object>().ToArray())
            {
                if (!desiredItems.Contains(item))
                {
                    MultiSelectList.SelectedItems.Remove(item);
                }
            }

            // Removals run before adds. For example, with list [A,B,C], current selection [A,B]
            // and SelectedItems [B,C], A is removed, then C is added, leaving [B,C].
            foreach (var item in desiredItems)
            {
                if (!MultiSelectList.SelectedItems.Contains(item))
                {
                    MultiSelectList.SelectedItems.Add(item);
                }
            }

            RefreshSelectionPreview();
        }
        finally
        {
            _synchronizingSelection = false;
        }
    }

    private void MultiSelectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes caused by the sync code; in single-select mode SelectedItems is left
        // untouched.
        if (_synchronizingSelection || !IsMultiSelect)
        {
            return;
        }

        _synchronizingSelection = true;
        try
        {
            if (SelectedItems is null)
            {
                // This re-enters OnSelectedItemsChanged, whose SynchronizeSelection call returns
                // at once because the flag is already set.
                SetCurrentValue(SelectedItemsProperty, new ObservableCollection<object>());
            }

            // Only the event's delta is applied, so SelectedItems entries not shown in the list
            // survive; the Contains check prevents duplicates.
            foreach (var item in e.RemovedItems.Cast<object>())
            {
                SelectedItems.Remove(item);
            }

            foreach (var item in e.AddedItems.Cast<object>())
            {
                if (!SelectedItems.Contains(item))
                {
                    SelectedItems.Add(item);
                }
            }

            RefreshSelectionPreview();
        }
        finally
        {
            _synchronizingSelection = false;
        }
    }

    private void RefreshSelectionPreview()
    {
        // Preview order follows the list's item order, not the order in which items were picked.
        var desiredItems = MultiSelectList.Items
            .Cast<object>()
            .Where(item => MultiSelectList.SelectedItems.Contains(item))
            .ToList();

        // Iterates backwards so that RemoveAt does not shift indexes still to be visited.
        for (var i = _selectionPreviewItems.Count - 1; i >= 0; i--)
        {
            if (!desiredItems.Contains(_selectionPreviewItems[i]))
            {
                _selectionPreviewItems.RemoveAt(i);
            }
        }

        // After removals the preview holds a subset of desiredItems, and each position i is filled
        // by an insert or a move. Example: preview [C,A] and desired [A,B,C]; at i=0, A moves from
        // 1 to 0, giving [A,C]; at i=1, B is inserted, giving [A,B,C]; at i=2, C is already in
        // place.
        for (var i = 0; i < desiredItems.Count; i++)
        {
            var oldIndex = _selectionPreviewItems.IndexOf(desiredItems[i]);
            if (oldIndex < 0)
            {
                _selectionPreviewItems.Insert(i, desiredItems[i]);
            }
            else if (oldIndex != i)
            {
                _selectionPreviewItems.Move(oldIndex, i);
            }
        }
    }

    private void MultiSelectToggle_Checked(object sender, RoutedEventArgs e)
    {
        // Skips placement when the control is not visible, since the screen-coordinate calls below
        // need it displayed.
        if (!IsVisible)
        {
            return;
        }

        // TransformFromDevice converts device pixels to device-independent units; without a
        // presentation source, the identity matrix treats the two as equal.
        var deviceToDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
            ?? Matrix.Identity;
        var topLeft = PointToScreen(new Point(0, 0));
        var bottomRight = PointToScreen(new Point(ActualWidth, ActualHeight));
        // The monitor is chosen from the control's top-left corner. Its WorkingArea excludes
        // taskbars and is in device pixels, hence the transforms below.
        var workArea = Forms.Screen.FromPoint(new System.Drawing.Point((int)topLeft.X, (int)topLeft.Y))
            .WorkingArea;
        var workAreaTopLeft = deviceToDevice.Transform(
            new Point(workArea.Left, workArea.Top));
        var workAreaBottomRight = deviceToDevice.Transform(
            new Point(workArea.Right, workArea.Bottom));
        // Each free space keeps a 6-unit gap from the work-area edge and is floored at 0.
        var spaceAbove = Math.Max(
            0,
            deviceToDevice.Transform(topLeft).Y - workAreaTopLeft.Y - 6);
        var spaceBelow = Math.Max(
            0,
            workAreaBottomRight.Y - deviceToDevice.Transform(bottomRight).Y - 6);
        // Opens upward only when there are fewer than 360 units below and more space above; for
        // example, 200 below and 500 above opens up.
        var openUpward = spaceBelow < 360 && spaceAbove > spaceBelow;
        MultiSelectPopup.Placement = openUpward
            ? PlacementMode.Top
            : PlacementMode.Bottom;
        // Height is clamped to 80..360. With 500 above, MaxHeight is 360. With 50 below and 40
        // above, it opens downward at 80.
        MultiSelectPopupBorder.MaxHeight = Math.Min(
            360,
            Math.Max(80, openUpward ? spaceAbove : spaceBelow));
        // Width is 548 unless the work area is narrower, in which case it is the work-area width
        // minus 4.
        MultiSelectPopupBorder.Width = Math.Min(
            548,
            workAreaBottomRight.X - workAreaTopLeft.X - 4);
    }

    private void MultiSelectPopup_Opened(object? sender, EventArgs e)
    {
        // Resyncs first so the list reflects SelectedItems. UpdateLayout then builds item
        // containers so ContainerFromItem can find one.
        SynchronizeSelection();
        MultiSelectList.UpdateLayout();
        var focusItem = MultiSelectList.SelectedItems.Cast<object>().FirstOrDefault()
            ?? MultiSelectList.Items.Cast<object>().FirstOrDefault();
        // Focus goes to the first selected item, or else the first item; if no container is found,
        // the list itself takes focus.
        if (focusItem is not null &&
            MultiSelectList.ItemContainerGenerator.ContainerFromItem(focusItem)
                is ListBoxItem focusContainer)
        {
            focusContainer.Focus();
        }
        else
        {
            MultiSelectList.Focus();
        }
    }

    private void MultiSelectToggle_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F4 or Alt+Up/Down toggles the popup, while Escape only acts when the popup is open.
        var isPopupShortcut =
            e.Key == Key.F4
            || ((e.Key == Key.Up || e.Key == Key.Down) &&
                Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));
        if (isPopupShortcut)
        {
            MultiSelectPopup.SetCurrentValue(Popup.IsOpenProperty, !MultiSelectPopup.IsOpen);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && MultiSelectPopup.IsOpen)
        {
            CloseMultiSelectPopup();
            e.Handled = true;
        }
    }

    private void MultiSelectList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Inside the list, Escape, F4 and Alt+Up/Down all close the popup and return focus to the
        // toggle.
        var closesPopup =
            e.Key is Key.Escape or Key.F4
            || ((e.Key == Key.Up || e.Key == Key.Down) &&
                Keyboard.Modifiers.HasFlag(ModifierKeys.Alt));
        if (closesPopup)
        {
            CloseMultiSelectPopup();
            e.Handled = true;
        }
        else if (e.Key == Key.Tab)
        {
            // Tab closes the popup, then moves focus from the toggle to the next element (or the
            // previous one with Shift), so tabbing leaves the control instead of stopping in the
            // popup.
            CloseMultiSelectPopup();
            MultiSelectToggle.MoveFocus(new TraversalRequest(
                Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)
                    ? FocusNavigationDirection.Previous
                    : FocusNavigationDirection.Next));
            e.Handled = true;
        }
    }

    private void CloseMultiSelectPopup()
    {
        MultiSelectPopup.SetCurrentValue(Popup.IsOpenProperty, false);
        // Focus returns to the toggle so keyboard use continues from the control.
        MultiSelectToggle.Focus();
    }

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public DataTemplate? ItemTemplate
    {
        get => (DataTemplate)GetValue(ItemTemplateProperty);
        set => SetValue(ItemTemplateProperty, value);
    }

/// <summary>
/// Removes keyboard focus from every element once the drop-down closes.
/// </summary>
private void ComboBox_DropDownClosed(object sender, EventArgs e) =>
    Keyboard.ClearFocus();
}
