namespace NodeEditor.Wpf.Enums
{
    /// <summary>
    /// Direction of a port; inputs sort before outputs.
    /// </summary>
    public enum PortType
    {
        Input,
        Output
    }
}
