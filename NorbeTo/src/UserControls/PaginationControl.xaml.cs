/*
 * Derives pager state from five inputs: page size, total items, items shown, current page and
 * loading flag. A change to any of them calls UpdatePaginationState, which rewrites the summary
 * text and whether moving back or forward is allowed. The two commands are only exposed for
 * binding and never run here, so the host does the paging and feeds CurrentPage back in.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NorbeTo.UserControls;

public partial class PaginationControl : UserControl
{
    /// <summary>
    /// Default 10; values below 1 are treated as 1 when counting pages, so zero never becomes a
    /// divisor.
    /// </summary>
    public static readonly DependencyProperty PageSizeProperty =
        DependencyProperty.Register(
            nameof(PageSize),
            typeof(int),
            typeof(PaginationControl),
            new PropertyMetadata(10, OnPaginationChanged));

    public static readonly DependencyProperty TotalItemsProperty =
        DependencyProperty.Register(
            nameof(TotalItems),
            typeof(int),
            typeof(PaginationControl),
            new PropertyMetadata(0, OnPaginationChanged));

    /// <summary>
    /// Number of items currently shown, used only in the text and not checked against PageSize or
    /// TotalItems.
    /// </summary>
    public static readonly DependencyProperty DisplayedItemsCountProperty =
        DependencyProperty.Register(
            nameof(DisplayedItemsCount),
            typeof(int),
            typeof(PaginationControl),
            new PropertyMetadata(0, OnPaginationChanged));

    /// <summary>
    /// One-based and not clamped; a value past the last page turns off next but leaves previous on.
    /// </summary>
    public static readonly DependencyProperty CurrentPageProperty =
        DependencyProperty.Register(
            nameof(CurrentPage),
            typeof(int),
            typeof(PaginationControl),
            new PropertyMetadata(1, OnPaginationChanged));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(
            nameof(IsLoading),
            typeof(bool),
            typeof(PaginationControl),
            new PropertyMetadata(false, OnPaginationChanged));

    /// <summary>
    /// The default text equals what the default inputs produce, 0 shown of 0.
    /// </summary>
    public static readonly DependencyProperty PaginationTextProperty =
        DependencyProperty.Register(
            nameof(PaginationText),
            typeof(string),
            typeof(PaginationControl),
            new PropertyMetadata("Showing 0 of 0"));

    /// <summary>
    /// Output, like CanGoNext and PaginationText: written only by UpdatePaginationState through a
    /// private setter.
    /// </summary>
    public static readonly DependencyProperty CanGoPreviousProperty =
        DependencyProperty.Register(
            nameof(CanGoPrevious),
            typeof(bool),
            typeof(PaginationControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CanGoNextProperty =
        DependencyProperty.Register(
            nameof(CanGoNext),
            typeof(bool),
            typeof(PaginationControl),
            new PropertyMetadata(false));

    public static readonly DependencyProperty PreviousCommandProperty =
        DependencyProperty.Register(nameof(PreviousCommand), typeof(ICommand), typeof(PaginationControl));

    public static readonly DependencyProperty NextCommandProperty =
        DependencyProperty.Register(nameof(NextCommand), typeof(ICommand), typeof(PaginationControl));

    public PaginationControl()
    {
        InitializeComponent();
        // Property defaults raise no change callbacks, so the state is computed once here.
        UpdatePaginationState();
    }

    public int PageSize
    {
        get => (int)GetValue(PageSizeProperty);
        set => SetValue(PageSizeProperty, value);
    }

    public int TotalItems
    {
        get => (int)GetValue(TotalItemsProperty);
        set => SetValue(TotalItemsProperty, value);
    }

    public int DisplayedItemsCount
    {
        get => (int)GetValue(DisplayedItemsCountProperty);
        set => SetValue(DisplayedItemsCountProperty, value);
    }

    public int CurrentPage
    {
        get => (int)GetValue(CurrentPageProperty);
        set => SetValue(CurrentPageProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public string PaginationText
    {
        get => (string)GetValue(PaginationTextProperty);
        private set => SetValue(PaginationTextProperty, value);
    }

    public bool CanGoPrevious
    {
        get => (bool)GetValue(CanGoPreviousProperty);
        private set => SetValue(CanGoPreviousProperty, value);
    }

    public bool CanGoNext
    {
        get => (bool)GetValue(CanGoNextProperty);
        private set => SetValue(CanGoNextProperty, value);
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

    private static void OnPaginationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (PaginationControl)d;
        control.UpdatePaginationState();
    }

    private void UpdatePaginationState()
    {
        // Pages are TotalItems divided by PageSize, rounded up, at least 1. For example, 25 items
        // at 10 per page gives 2.5, rounded up to 3, and 0 items gives 0, raised to 1 so an empty
        // list still counts as one page.
        var totalPages = Math.Max(1, (int)Math.Ceiling((double)TotalItems / Math.Max(1, PageSize)));
        PaginationText = $"Showing {DisplayedItemsCount} of {TotalItems}";
        // Both directions are blocked while loading. On page 3 of 3 previous is allowed and next
        // isn't; on page 1 of 1 neither is.
        CanGoPrevious = !IsLoading && CurrentPage > 1;
        CanGoNext = !IsLoading && CurrentPage < totalPages;
    }
}
