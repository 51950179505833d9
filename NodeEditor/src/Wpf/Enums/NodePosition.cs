namespace NodeEditor.Wpf.Enums
{
    /// <summary>
    /// Where a new node is placed relative to the graph or to a given node.
    /// </summary>
    public enum NodePosition
    {
        Bottom,
        Top,
        Left,
        Right,
        Random,
        RightNear,
        LeftNear,
        AlignLeft,
        AlignRight,
        AlignTop,
        AlignBottom,
        Center,
        Spawn,
        Explicit,
        Nowhere,
        Disabled
    }
}
