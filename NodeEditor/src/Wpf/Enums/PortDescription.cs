namespace NodeEditor.Wpf.Enums
{
    /// <summary>
    /// The role a port plays on its node.
    /// </summary>
    public enum PortDescription
    {
        Undefined,
        Source,
        Stream,
        Additional
    }
}
