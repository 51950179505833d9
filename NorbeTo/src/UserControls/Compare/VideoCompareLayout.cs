/*
 * Two layouts for comparing videos: side by side or stacked.
 */
using System.Windows;
using PdfSharp.Drawing;

namespace NorbeTo.UserControls.Compare;

public enum VideoCompareLayout
{
    SideBySide,
    Stacked
}
