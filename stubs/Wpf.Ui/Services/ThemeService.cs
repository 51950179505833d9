// Stand-in for WPF-UI 4.x (not served here): the theme service (reads and applies the application
// theme) and the task bar service the app registers.
using Wpf.Ui.Appearance;

namespace Wpf.Ui;

public interface IThemeService
{
    ApplicationTheme GetTheme();

    bool SetTheme(ApplicationTheme applicationTheme);
}

public class ThemeService : IThemeService
{
    public ApplicationTheme GetTheme() => ApplicationThemeManager.GetAppTheme();

    public bool SetTheme(ApplicationTheme applicationTheme)
    {
        if (GetTheme() == applicationTheme)
            return false;

        ApplicationThemeManager.Apply(applicationTheme);
        return true;
    }
}

/// <summary>Registered by the app; nothing in it calls the task bar yet.</summary>
public interface ITaskBarService
{
}

public class TaskBarService : ITaskBarService
{
}
