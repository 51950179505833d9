namespace NorbeTo.Core.ClientConfiguration.Enums;

/// <summary>
/// Names of icons of the app's icon set (Fluent system icons, by name and pixel size) that Core's
/// enums give as their ItemIconKey through nameof; the app resolves each name to its symbol.
/// </summary>
public enum Icons
{
    Money16,
    Bug16,
    SlideAdd16,
    WindowWrench16,
    Handshake20,
    ChatHelp20,
    PeopleCall20,
    QuestionCircle32
}
