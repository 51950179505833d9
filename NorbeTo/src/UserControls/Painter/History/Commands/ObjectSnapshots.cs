/*
 * Immutable records that capture the state of image items, arrow-text items and layer ordering.
 * The item records add value checks that leave out the item reference.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed record ImageSnapshot(
    ImageItem Item,
    int Index,
    ImageSource Source,
    string LayerName,
    double Left,
    double Top,
    double Width,
    double Height,
    double MinImageSize,
    int ZIndex,
    bool IsSelected)
{
    /// <summary>
    /// Compares every captured field except Item, so snapshots of two different items can match;
    /// Source counts as equal only when it is the same instance.
    /// </summary>
    public bool SemanticallyEquals(ImageSnapshot other) => ReferenceEquals(Source, other.Source)
        && LayerName == other.LayerName
        && Left == other.Left
        && Top == other.Top
        && Width == other.Width
        && Height == other.Height
        && MinImageSize == other.MinImageSize
        && ZIndex == other.ZIndex
        && IsSelected == other.IsSelected
        && Index == other.Index;
}

internal sealed record ArrowTextSnapshot(
    ArrowTextItem Item,
    int Index,
    string Text,
    Point LabelCenter,
    Point Tip,
    Brush ArrowBrush,
    double ArrowThickness,
    ImageSource? ImageSource,
    int ZIndex)
{
    /// <summary>
    /// Leaves out Item; the static object.Equals calls treat two null values as equal.
    /// </summary>
    public bool SemanticallyEquals(ArrowTextSnapshot other) => Text == other.Text
        && LabelCenter == other.LabelCenter
        && Tip == other.Tip
        && Equals(ArrowBrush, other.ArrowBrush)
        && ArrowThickness == other.ArrowThickness
        && Equals(ImageSource, other.ImageSource)
        && ZIndex == other.ZIndex
        && Index == other.Index;
}

/// <summary>
/// Layer identities in order, plus a z-index for each element.
/// </summary>
internal sealed record LayerOrderSnapshot(
    IReadOnlyList<string> LayerIdentities,
    IReadOnlyDictionary<UIElement, int> ZIndexes);
