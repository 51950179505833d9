using System.Windows;

namespace NorbeTo.UserControls.Painter;

internal static partial class PainterShapeMaskRenderer
{
    /// <summary>
    /// Renders one group into a buffer over the group's bounds: the first path fills, each later
    /// path applies its own operation, and the group is then merged into alpha (union by maximum).
    /// Returns false only on cancellation.
    /// </summary>
    private static bool RenderPathGroup(
        byte[] alpha,
        int width,
        int height,
        ReadOnlySpan<RenderablePath> group,
        CancellationToken cancellationToken)
    {
        var points = new List<Point>();
        foreach (var path in group)
        {
            points.AddRange(path.Points);
        }

        var groupRect = ClipRect(GetPointsBounds(points), width, height);
        if (groupRect.IsEmpty)
        {
            return true;
        }

        var groupAlpha = new byte[groupRect.Width * groupRect.Height];
        for (var index = 0; index < group.Length; index++)
        {
            var operation = index == 0 ? PainterShapeOperation.NewShape : group[index].Operation;
            if (!ApplyPolygonOperation(groupAlpha, groupRect, CreatePolygonEdges(group[index].Points), operation, cancellationToken))
            {
                return false;
            }
        }

        for (var y = 0; y < groupRect.Height; y++)
        {
            var row = (groupRect.Y + y) * width + groupRect.X;
            for (var x = 0; x < groupRect.Width; x++)
            {
                var value = groupAlpha[y * groupRect.Width + x];
                if (value > alpha[row + x])
                {
                    alpha[row + x] = value;
                }
            }
        }

        return true;
    }
}
