/*
 * Drives a carousel window from an IAnnouncementPageDefinition handed in through ReceiveParameter,
 * which copies the title and badge and builds the pages. CurrentPageIndex is the single piece of
 * navigation state: Back and Next move it, and each change refreshes the derived page properties,
 * the commands' availability and every page's IsCurrent flag. Next, Close and ExecutePageAction
 * take the window as a command parameter and close it when the carousel should end.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorbeTo.Core.Services;
using NorbeTo.Services.Announcement;
using System.Collections.ObjectModel;
using System.Windows;

namespace NorbeTo.ViewModels.Announcement;

/// <summary>
/// Represents the view model for the application announcement carousel window.
/// </summary>
public sealed partial class AnnouncementWindowViewModel : ObservableObject, IParameterReceiver
{
    /// <summary>
    /// Zero-based index into Pages; setting it to a new value notifies the listed properties and
    /// commands and calls OnCurrentPageIndexChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentPage))]
    [NotifyPropertyChangedFor(nameof(CurrentPageText))]
    [NotifyPropertyChangedFor(nameof(CanGoBack))]
    [NotifyPropertyChangedFor(nameof(IsLastPage))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    [NotifyCanExecuteChangedFor(nameof(NextCommand))]
    private int _currentPageIndex;

    /// <summary>
    /// Notifications fire only when the whole collection is replaced, so adding or removing items
    /// in place does not refresh CurrentPage, IsLastPage or the page text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CurrentPage))]
    [NotifyPropertyChangedFor(nameof(CurrentPageText))]
    [NotifyPropertyChangedFor(nameof(IsLastPage))]
    [NotifyPropertyChangedFor(nameof(HasMultiplePages))]
    private ObservableCollection<AnnouncementPageViewModel> _pages = [];

    /// <summary>
    /// Copied from the definition in ReceiveParameter.
    /// </summary>
    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _badgeText = string.Empty;

    /// <summary>
    /// Gets the current page.
    /// </summary>
    public AnnouncementPageViewModel? CurrentPage => Pages.Count == 0
        ? null
        : Pages[Math.Clamp(CurrentPageIndex, 0, Pages.Count - 1)];

    /// <summary>
    /// Gets the current page text.
    /// </summary>
    public string CurrentPageText => Pages.Count == 0
        ? "0 of 0"
        : $"{CurrentPageIndex + 1} of {Pages.Count}";

    /// <summary>
    /// Gets whether backward navigation is available.
    /// </summary>
    public bool CanGoBack => CurrentPageIndex > 0;

    /// <summary>
    /// Gets whether the current page is the final page.
    /// </summary>
    public bool IsLastPage => CurrentPageIndex >= Pages.Count - 1;

    /// <summary>
    /// Gets whether forward and backward page navigation controls should be shown.
    /// </summary>
    public bool HasMultiplePages => Pages.Count > 1;

    /// <summary>
    /// Loads a definition; any other parameter type throws ArgumentException before any state
    /// changes.
    /// </summary>
    public void ReceiveParameter(object parameter)
    {
        if (parameter is not IAnnouncementPageDefinition definition)
        {
            throw new ArgumentException("Parameter must implement IAnnouncementPageDefinition.", nameof(parameter));
        }

        Title = definition.Title;
        BadgeText = definition.BadgeText;
        // CreatePages is called here, once per received definition.
        Pages = definition.CreatePages();
        CurrentPageIndex = 0;
        // Setting an index that is already 0 raises no change, so OnCurrentPageIndexChanged would
        // not run; this call still marks the new collection's first page as current.
        UpdateCurrentPage();
    }

    partial void OnCurrentPageIndexChanged(int value)
    {
        UpdateCurrentPage();
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        // Repeats the CanExecute check so a direct call cannot push the index below zero.
        if (!CanGoBack)
        {
            return;
        }

        CurrentPageIndex--;
    }

    [RelayCommand]
    private void Next(Window? window)
    {
        // On the last page Next ends the carousel instead of advancing; with 2 pages, index 1
        // closes the window. With no pages IsLastPage is also true (0 >= -1), so Next closes at
        // once.
        if (IsLastPage)
        {
            CloseWindow(window);
            return;
        }

        CurrentPageIndex++;
    }

    [RelayCommand]
    private void Close(Window? window)
    {
        CloseWindow(window);
    }

    [RelayCommand]
    private void ExecutePageAction(Window? window)
    {
        AnnouncementAction? action = CurrentPage?.Action;
        if (action is null)
        {
            return;
        }

        // The window is closed before the action runs, so the action executes after the carousel
        // is gone.
        if (action.CloseWindowOnExecute)
        {
            CloseWindow(window);
        }

        action.Execute();
    }

    private void UpdateCurrentPage()
    {
        // Every page is rewritten, which clears the flag on the previously current page.
        for (int index = 0; index < Pages.Count; index++)
        {
            Pages[index].IsCurrent = index == CurrentPageIndex;
        }
    }

    private void CloseWindow(Window? window)
    {
        // A null window is ignored, so the commands work without a window parameter.
        window?.Close();
    }
}
