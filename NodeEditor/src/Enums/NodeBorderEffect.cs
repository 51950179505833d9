namespace NodeEditor.Enums
{
    /// <summary>
    /// Animated effect drawn on a node's border.
    /// </summary>
    public enum NodeBorderEffect
    {
        None,
        Flow,
        Pulse,
        Pending,
        Outline,
        Glow,
        Flashing,
        Rainbow,
        HighlightProcessed
    }
}
