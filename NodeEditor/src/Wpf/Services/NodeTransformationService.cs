/*
 * Builds a new MediaNodeViewModel from either a dummy media node or a bitmap node. The new node
 * keeps the source's id, size, position, z-order, selection, size limits, payload and color. Ports
 * are rebuilt as new PortViewModel instances with the same ids, so the two nodes share no port
 * objects. The source node is only read, never modified.
 */
using System;
using System.Linq;
using NodeEditor.ViewModels;
using NodeEditor.Wpf.Enums;

namespace NodeEditor.Wpf.Services;

/// <summary>
/// Provides node-to-node conversions, such as converting a dummy media node into a full media node.
/// </summary>
public sealed class NodeTransformationService : INodeTransformationService
{
    /// <summary>
    /// Converts a <see cref="DummyMediaNodeViewModel"/> into a <see cref="MediaNodeViewModel"/>,
    /// preserving identity, layout, ports, and metadata.
    /// </summary>
    public MediaNodeViewModel ConvertToMediaNode(DummyMediaNodeViewModel node)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Text, icons, media kind, image URL and IsProcessing come straight from the dummy node,
        // so the media node looks the same as the one it replaces.
        var mediaNode = new MediaNodeViewModel(
            id: node.Id,
            name: node.Name,
            subname: node.Subname,
            info: node.Info,
            innerText: node.InnerText,
            width: node.Width,
            height: node.Height,
            imageUrl: node.ImageUrl,
            color: node.Color,
            ports: node.Ports.Select(ClonePort),
            mediaKind: node.MediaKind,
            borderEffect: node.BorderEffect,
            isHidden: node.IsHidden,
            payload: node.Payload,
            topIcon: node.TopIcon,
            centerIcon: node.CenterIcon,
            canResize: node.CanResize,
            minWidth: node.MinWidth,
            minHeight: node.MinHeight,
            maxWidth: node.MaxWidth,
            maxHeight: node.MaxHeight)
        {
            CreatedAt = node.CreatedAt,
            X = node.X,
            Y = node.Y,
            ZIndex = node.ZIndex,
            IsSelected = node.IsSelected,
            IsProcessing = node.IsProcessing
        };

        return mediaNode;
    }

    public MediaNodeViewModel ConvertToMediaNode(BitmapNodeViewModel node, string? imageUrl = null)
    {
        ArgumentNullException.ThrowIfNull(node);

        // A bitmap node has no text or media fields of its own. Name and info are fixed to
        // "Drawing", the kind is Image, both icons are None, and the image comes from the imageUrl
        // argument, which stays null when omitted. Unlike the dummy overload, IsProcessing is not
        // copied and keeps the constructor's default.
        var mediaNode = new MediaNodeViewModel(
            id: node.Id,
            name: "Drawing",
            subname: "",
            info: "Drawing",
            innerText: null,
            width: node.Width,
            height: node.Height,
            imageUrl: imageUrl,
            color: node.Color,
            ports: node.Ports.Select(ClonePort),
            mediaKind: MediaKind.Image,
            borderEffect: node.BorderEffect,
            isHidden: node.IsHidden,
            payload: node.Payload,
            topIcon: NodeIcon.None,
            centerIcon: NodeIcon.None,
            canResize: node.CanResize,
            minWidth: node.MinWidth,
            minHeight: node.MinHeight,
            maxWidth: node.MaxWidth,
            maxHeight: node.MaxHeight)
        {
            CreatedAt = node.CreatedAt,
            X = node.X,
            Y = node.Y,
            ZIndex = node.ZIndex,
            IsSelected = node.IsSelected,
            CenterIcon =  NodeIcon.None,
            InnerText = null
        };

        return mediaNode;
    }

    private static PortViewModel ClonePort(PortViewModel port)
    {
        // The copy keeps the port's Id and the listed properties, including IsConnected as it
        // stands. Any other property is left at the constructor's default.
        return new PortViewModel(port.Id)
        {
            Type = port.Type,
            Category = port.Category,
            Value = port.Value,
            Icon = port.Icon,
            CustomId = port.CustomId,
            IsHidden = port.IsHidden,
            Description = port.Description,
            IsConnected = port.IsConnected,
            AllowConnection = port.AllowConnection,
            AllowDisconnection = port.AllowDisconnection
        };
    }
}
