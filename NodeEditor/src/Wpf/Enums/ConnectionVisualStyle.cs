namespace NodeEditor.Wpf.Enums
{
    /// <summary>
    /// How a connection line is drawn.
    /// </summary>
    public enum ConnectionVisualStyle
    {
        Default,
        Alert,
        DummyNode,
        Pending,
        Plain,
        Removal,
        Dotten2,
        Dotten3
    }
}
