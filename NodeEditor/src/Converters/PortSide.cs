namespace NodeEditor.Converters
{
    /// <summary>
    /// The side of a node along which LinearPortPositionConverter lines up ports.
    /// </summary>
    public enum PortSide
    {
        Left,
        Right,
        Top,
        Bottom
    }
}
