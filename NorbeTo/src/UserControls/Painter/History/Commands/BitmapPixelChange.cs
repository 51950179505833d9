/*
 * Pairs a pixel rectangle with its byte contents before and after.
 */
using System.Windows;

namespace NorbeTo.UserControls.Painter.History.Commands;

internal sealed record BitmapPixelChange(Int32Rect Rect, byte[] Before, byte[] After);
