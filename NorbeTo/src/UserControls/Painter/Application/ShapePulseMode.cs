/*
 * Spin or pulse choice for shapes, valued 0 and 1.
 */
using NorbeTo.UserControls.Painter.History;
using System.Windows;
using System.Windows.Ink;

namespace NorbeTo.UserControls.Painter.Application;

internal enum ShapePulseMode
{
    Spin = 0,
    Pulse = 1
}
