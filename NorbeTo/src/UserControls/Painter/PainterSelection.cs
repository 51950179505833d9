namespace NorbeTo.UserControls.Painter;

/// <summary>
/// The selection of a PainterDocument. The document model only creates it; nothing reads a
/// member of it, so it holds none.
/// </summary>
internal sealed class PainterSelection
{
}
