/*
 * Pairs a painter snapshot with its node in a string linked list.
 */
using System.Collections.Generic;

namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed record DrawingCacheEntry(
    PainterSnapshot Snapshot,
    LinkedListNode<string> UsageNode);
