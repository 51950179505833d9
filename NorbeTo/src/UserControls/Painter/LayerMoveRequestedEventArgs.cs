/*
 * Carries the source and target layer items of a requested layer move to event handlers.
 */
using System;
namespace NorbeTo.UserControls.Painter;

public sealed class LayerMoveRequestedEventArgs(PainterLayerItem source, PainterLayerItem target) : EventArgs
{
    public PainterLayerItem Source { get; } = source;
    public PainterLayerItem Target { get; } = target;
}
