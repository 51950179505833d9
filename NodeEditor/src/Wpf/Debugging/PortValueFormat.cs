namespace NodeEditor.Wpf.Debugging;

/// <summary>
/// How the debug editor reads and writes a port value.
/// </summary>
public enum PortValueFormat
{
    Null,
    Text,
    Json
}
