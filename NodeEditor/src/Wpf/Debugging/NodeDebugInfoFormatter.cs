/*
 * Builds a plain-text debug report for one node. The report has three sections: node properties,
 * one block per port, and the payload. Type-specific fields are added by pattern matching on the
 * node's runtime type. Only media and bitmap nodes can have a payload. A payload is printed as
 * indented JSON when serialization succeeds; otherwise its ToString text is printed.
 */
using NodeEditor.Enums;
using NodeEditor.ViewModels;
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NodeEditor.Wpf.Debugging
{
    public static class NodeDebugInfoFormatter
    {
        public static string Build(NodeViewModel node)
        {
            var sb = new StringBuilder();

            sb.AppendLine("NODE");
            sb.AppendLine($"NodeClass: {node.GetType().FullName}");
            sb.AppendLine($"Id: {node.Id}");

            // Cases are tested in order and the first match wins. A node that fits none of them
            // gets only the common lines below.
            switch (node)
            {
                case MediaNodeViewModel media:
                    sb.AppendLine($"Name: {TextOrDash(media.Name)}");
                    sb.AppendLine($"Subname: {TextOrDash(media.Subname)}");
                    sb.AppendLine($"Info: {TextOrDash(media.Info)}");
                    sb.AppendLine($"InnerText: {TextOrDash(media.InnerText)}");
                    sb.AppendLine($"ImageUrl: {TextOrDash(media.ImageUrl)}");
                    sb.AppendLine($"MediaKind: {media.MediaKind}");
                    sb.AppendLine($"PayloadType: {media.Payload?.GetType().FullName ?? "-"}");
                    sb.AppendLine($"IsProcessing: {media.IsProcessing}");
                    sb.AppendLine($"TopIcon: {media.TopIcon}");
                    sb.AppendLine($"CenterIcon: {media.CenterIcon}");
                    break;

                case GroupNodeViewModel group:
                    sb.AppendLine($"Name: {TextOrDash(group.Name)}");
                    sb.AppendLine($"Subname: {TextOrDash(group.Subname)}");
                    sb.AppendLine($"Info: {TextOrDash(group.Info)}");
                    break;

                case BitmapNodeViewModel bitmap:
                    sb.AppendLine($"InnerText: {TextOrDash(bitmap.InnerText)}");
                    sb.AppendLine($"PayloadType: {bitmap.Payload?.GetType().FullName ?? "-"}");
                    sb.AppendLine($"HasBitmap: {bitmap.Bitmap != null}");
                    sb.AppendLine($"CenterIcon: {bitmap.CenterIcon}");
                    break;
            }

            sb.AppendLine($"IsHidden: {node.IsHidden}");
            sb.AppendLine($"IsSelected: {node.IsSelected}");
            sb.AppendLine($"CanResize: {node.CanResize}");
            sb.AppendLine($"X: {node.X}");
            sb.AppendLine($"Y: {node.Y}");
            sb.AppendLine($"Width: {node.Width}");
            sb.AppendLine($"Height: {node.Height}");
            sb.AppendLine($"MinWidth: {node.MinWidth}");
            sb.AppendLine($"MinHeight: {node.MinHeight}");
            sb.AppendLine($"MaxWidth: {node.MaxWidth}");
            sb.AppendLine($"MaxHeight: {node.MaxHeight}");
            sb.AppendLine($"ZIndex: {node.ZIndex}");
            sb.AppendLine($"Color: {node.Color?.Color.ToString() ?? "-"}");
            sb.AppendLine($"BorderEffect: {node.BorderEffect}");
            sb.AppendLine($"InputPortsCount: {node.InputPortsCount}");
            sb.AppendLine($"OutputPortsCount: {node.OutputPortsCount}");
            sb.AppendLine($"CreatedAt: {node.CreatedAt}");

            sb.AppendLine();
            sb.AppendLine(new string('-', 92));
            sb.AppendLine($"PORTS ({node.Ports.Count})");

            var index = 1;

            // OrderBy is stable, so ports of the same Type keep their collection order. The index
            // is right-aligned to width two, for example " 1." through "12.".
            foreach (var port in node.Ports.OrderBy(x => x.Type))
            {
                // Each port field sits on its own line, separated by "\n" inside one AppendLine
                // call.
                sb.AppendLine(
                    $"{index,2}. " +
                    $"Id={port.Id}\n" +
                    $"CustomId={port.CustomId}\n" +
                    $"Type={port.Type}\n" +
                    $"Category={TextOrDash(port.Category)}\n" +
                    $"Description={TextOrDash(port.Description.ToString())}\n" +
                    $"Icon={port.Icon}\n" +
                    $"IsHidden={port.IsHidden}\n" +
                    $"IsConnected={port.IsConnected}\n" +
                    $"AllowConnection={port.AllowConnection}\n" +
                    $"AllowDisconnection={port.AllowDisconnection}\n" +
                    $"Value={ValueOrDash(port.Value)}"
                );

                index++;
            }

            sb.AppendLine();
            sb.AppendLine(new string('-', 92));
            sb.AppendLine("PAYLOAD");

            // Mirrors the switch above: media is checked before bitmap, and every other node type
            // yields null.
            var payload = node is MediaNodeViewModel mediaNode
                ? mediaNode.Payload
                : node is BitmapNodeViewModel bitmapNode
                    ? bitmapNode.Payload
                    : null;

            // Returns early so that a missing payload produces a single "Payload: -" line with no
            // Type line.
            if (payload == null)
            {
                sb.AppendLine("Payload: -");
                return sb.ToString();
            }

            sb.AppendLine($"Type: {payload.GetType().FullName}");

            var pretty = PayloadJsonPrettifier(payload);

            // A null result covers non-JSON strings and any serialization failure; in those cases
            // the raw ToString text is printed instead.
            if (pretty != null)
            {
                sb.AppendLine("Json:");
                sb.AppendLine(pretty);
            }
            else
            {
                sb.AppendLine("Value:");
                sb.AppendLine(ValueOrDash(payload));
            }

            return sb.ToString();
        }

        private static string TextOrDash(string? v)
        {
            // A null, empty or whitespace-only value prints as "-". Anything else is printed
            // trimmed, so " abc " becomes "abc".
            return string.IsNullOrWhiteSpace(v)
                ? "-"
                : v.Trim();
        }

        private static string ValueOrDash(object? o)
        {
            // Prints "-" when the object is null or its ToString returns null.
            return o?.ToString() ?? "-";
        }

        /// <summary>
        /// A cheap shape check on the trimmed text: it must be wrapped in matching braces or
        /// brackets. " {x} " passes, but the parse below then throws on it and the caller gets
        /// null.
        /// </summary>
        private static bool LooksLikeJson(string? s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return false;

            s = s.Trim();

            return
                (s.StartsWith("{") && s.EndsWith("}")) ||
                (s.StartsWith("[") && s.EndsWith("]"));
        }

        private static string? PayloadJsonPrettifier(object payload)
        {
            try
            {
                // IgnoreCycles writes null in place of a reference that would loop back, so
                // self-referencing payloads still serialize.
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    ReferenceHandler = ReferenceHandler.IgnoreCycles
                };

                if (payload is string raw)
                {
                    if (!LooksLikeJson(raw))
                        return null;

                    // Parsing and then reserializing the root element re-indents compact JSON. For
                    // example, {"a":1} comes out spread over several lines.
                    using var document = JsonDocument.Parse(raw);

                    return JsonSerializer.Serialize(
                        document.RootElement,
                        options);
                }

                // Serializes by runtime type, so members declared on derived payload types are
                // included.
                return JsonSerializer.Serialize(
                    payload,
                    payload.GetType(),
                    options);
            }
            catch
            {
                return null;
            }
        }
    }
}
