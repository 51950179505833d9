// Stand-in for WPF-UI 4.x (not served here): the theme service (reads the application theme) and the task bar service the app registers.
using Wpf.Ui.Appearance;

namespace Wpf.Ui;

public interface IThemeService
{
    ApplicationTheme GetTheme();
}

public class ThemeService : IThemeService
{
    public ApplicationTheme GetTheme() => ApplicationThemeManager.GetAppTheme();
}

/// <summary>Registered by the app; nothing in it calls the task bar yet.</summary>
public interface ITaskBarService
{
}

public class TaskBarService : ITaskBarService
{
}
