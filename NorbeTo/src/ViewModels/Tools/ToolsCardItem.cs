/*
 * Holds one tools card as a fixed record: its title, description, image path, button and badge
 * texts, and the command its button runs. Every value is set once in the constructor and never
 * changes.
 */
using System.Windows.Input;

namespace NorbeTo.ViewModels.Tools;

public class ToolsCardItem
{
    public string Title { get; }

    public string Description { get; }

    public string ImagePath { get; }

    public string ButtonText { get; }

    public string BadgeText { get; }

    public ICommand Command { get; }

    public ToolsCardItem(
        string title,
        string description,
        string imagePath,
        string buttonText,
        string badgeText,
        ICommand command)
    {
        Title = title;
        Description = description;
        ImagePath = imagePath;
        ButtonText = buttonText;
        BadgeText = badgeText;
        Command = command;
    }
}
