/*
 * Gives a concrete media node whose kind is always MediaKind.Unknown. Every other argument goes
 * straight to MediaNodeViewModel, which stores the names, text, image URL, icons and payload and
 * applies the size limits.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using NodeEditor.Enums;
using NodeEditor.Wpf.Enums;


namespace NodeEditor.ViewModels
{
    /// <summary>
    /// Sealed, so this fixed Unknown-kind node cannot be derived from further.
    /// </summary>
    public sealed class DummyMediaNodeViewModel : MediaNodeViewModel
    {
        /// <summary>
        /// There is no mediaKind parameter here, so callers cannot choose a kind. The constructor
        /// body is empty because the base constructor does all the work.
        /// </summary>
        public DummyMediaNodeViewModel(
            Guid id,
            string name,
            string subname,
            string info,
            string innerText,
            double width,
            double height,
            string imageUrl,
            SolidColorBrush color,
            IEnumerable<PortViewModel> ports,
            NodeBorderEffect borderEffect = NodeBorderEffect.None,
            bool isHidden = false,
            object? payload = null,
            NodeIcon topIcon = NodeIcon.None,
            NodeIcon centerIcon = NodeIcon.None,
            bool canResize = false,
            double minWidth = 20,
            double minHeight = 20,
            double maxWidth = 600,
            double maxHeight = 600)
            : base(id,
                  name,
                  subname,
                  info,
                  innerText,
                  width,
                  height,
                  imageUrl,
                  color,
                  ports,
                  MediaKind.Unknown,
                  borderEffect,
                  isHidden,
                  payload,
                  topIcon,
                  centerIcon,
                  canResize,
                  minWidth,
                  minHeight,
                  maxWidth,
                  maxHeight)
        {
        }
    }
}
