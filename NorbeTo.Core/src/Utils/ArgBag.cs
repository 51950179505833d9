/*
 * Reads loosely typed JSON arguments by name, tolerating text where numbers, booleans or enum
 * values are expected. An instance holds a case-insensitive copy of the argument map, and each
 * getter returns null when the key is absent or the value cannot be converted, leaving defaults to
 * the caller. The static helpers work on raw values instead: ExtractStrings flattens a value into
 * strings, and ToInfoString builds a multi-line display text through FormatInfoValue, which reuses
 * ExtractStrings for arrays.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorbeTo.Core.Utils
{
    /// <summary>
    /// Robuste Konvertierungs-Helfer für **externe/untrusted** Engine-Parameter:
    /// - Quoting + Decimal-Komma (z.B. "1024" / "0,85")
    /// - einzelne Werte **oder** Listen (z.B. additional_image_mediaIds, last_image)
    /// - sichere UI-Formatierung (eine Zeile pro Parameter, max. Items + Direkter Aufruf von ToInfoString(Request.Args))
    /// </summary>
    public sealed class ArgBag
    {
        /// <summary>
        /// Shared empty map used when no arguments are passed, so every getter simply misses and
        /// returns null; nothing writes to it.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, JsonElement> Empty =
            new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

        private readonly IReadOnlyDictionary<string, JsonElement> _args;

        /// <summary>
        /// Copies the caller's map into a new case-insensitive dictionary, so "Width" finds "width"
        /// and later edits to the source do not show up here; keys in the source that differ only
        /// by case make the copy throw ArgumentException.
        /// </summary>
        public ArgBag(Dictionary<string, JsonElement>? args)
            => _args = args != null
                ? new Dictionary<string, JsonElement>(args, StringComparer.OrdinalIgnoreCase)
                : Empty;

        // -------------------------
        // Basis-Getter (skalar)
        // -------------------------

        public string? GetString(string key)
            => _args.TryGetValue(key, out var el)
                ? el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString()
                : null;

        /// <summary>
        /// Converts a JSON number or numeric text to int, returning null for a missing key, any
        /// other JSON kind, or text with no digits.
        /// </summary>
        public int? GetInt(string key)
        {
            if (!_args.TryGetValue(key, out var el)) return null;

            switch (el.ValueKind)
            {
                case JsonValueKind.Number:
                    if (el.TryGetInt32(out var i)) return i;
                    // Values beyond the int range saturate instead of wrapping, so 3000000000
                    // yields int.MaxValue.
                    if (el.TryGetInt64(out var l)) return (int)Math.Clamp(l, int.MinValue, int.MaxValue);
                    // Fractional numbers round to even at midpoints, so 2.5 gives 2 and 3.5 gives
                    // 4.
                    if (el.TryGetDouble(out var d)) return (int)Math.Round(d);
                    return null;

                case JsonValueKind.String:
                    {
                        var s = el.GetString();
                        if (string.IsNullOrWhiteSpace(s)) return null;

                        // The unit suffix and the decimal comma are normalized first, so "1024px"
                        // parses as 1024 and "0,85" becomes "0.85", which the double branch then
                        // rounds to 1.
                        s = s.Replace("px", "", StringComparison.OrdinalIgnoreCase).Trim();
                        s = s.Replace(',', '.'); // Dezimalkomma -> Punkt

                        if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ii))
                            return ii;

                        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd))
                            return (int)Math.Round(dd);

                        // As a last resort the first run of digits anywhere in the text is taken,
                        // so "approx 768 wide" yields 768; a run too long for int yields null.
                        var m = Regex.Match(s, @"\d+");
                        if (m.Success && int.TryParse(m.Value, out var mm))
                            return mm;

                        return null;
                    }

                default:
                    return null;
            }
        }

        /// <summary>
        /// Uses the same text normalization as GetInt but keeps fractions; JSON numbers are
        /// returned as they are.
        /// </summary>
        public double? GetDouble(string key)
        {
            if (!_args.TryGetValue(key, out var el)) return null;

            switch (el.ValueKind)
            {
                case JsonValueKind.Number:
                    return el.TryGetDouble(out var d) ? d : null;

                case JsonValueKind.String:
                    {
                        var s = el.GetString();
                        if (string.IsNullOrWhiteSpace(s)) return null;

                        s = s.Replace("px", "", StringComparison.OrdinalIgnoreCase).Trim();
                        s = s.Replace(',', '.');

                        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd))
                            return dd;

                        // The fallback picks the first number with an optional dot fraction, so
                        // "about 0.5 mm" yields 0.5.
                        var m = Regex.Match(s, @"\d+(\.\d+)?");
                        if (m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var mm))
                            return mm;

                        return null;
                    }

                default:
                    return null;
            }
        }

        /// <summary>
        /// Accepts JSON true and false, the texts "true" and "false" in any case, and integers
        /// where nonzero means true; a fractional JSON number counts as true unless it is zero. So
        /// "2" and 0.5 give true, "0" gives false, and "yes" or "0.5" give null.
        /// </summary>
        public bool? GetBool(string key)
        {
            if (!_args.TryGetValue(key, out var el)) return null;

            return el.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.String => (el.GetString() ?? "") switch
                {
                    var s when bool.TryParse(s, out var b) => b,
                    var s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => i != 0,
                    _ => (bool?)null
                },
                JsonValueKind.Number => el.TryGetInt32(out var i) ? i != 0
                                      : el.TryGetDouble(out var d) ? Math.Abs(d) > double.Epsilon
                                      : null,
                _ => null
            };
        }

        /// <summary>
        /// Matches member names case-insensitively or takes an integer; Enum.TryParse already
        /// accepts numeric text, and neither path checks that the value names a defined member, so
        /// an undefined number comes back as it is.
        /// </summary>
        public TEnum? GetEnum<TEnum>(string key) where TEnum : struct, Enum
        {
            if (!_args.TryGetValue(key, out var el)) return null;

            return el.ValueKind switch
            {
                JsonValueKind.String => (el.GetString() ?? "") switch
                {
                    var s when !string.IsNullOrWhiteSpace(s) && Enum.TryParse<TEnum>(s, ignoreCase: true, out var e) => e,
                    var s when int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) => (TEnum)(object)i,
                    _ => null
                },
                JsonValueKind.Number => el.TryGetInt32(out var i) ? (TEnum)(object)i : null,
                _ => null
            };
        }

        // -------------------------
        // Listen / Mehrfachwerte
        // -------------------------

        /// <summary>
        /// Extrahiert Strings aus JsonElement:
        /// - Array -> alle nicht-leeren Strings und ganzzahligen Numbers
        /// - String -> einzelner String
        /// - Number -> einzelne Zahl als String
        /// </summary>
        public static List<string> ExtractStrings(JsonElement el)
        {
            // The result is never null: unsupported kinds leave it empty, and a caught exception
            // returns whatever was collected up to that point.
            var list = new List<string>();

            try
            {
                switch (el.ValueKind)
                {
                    // Only non-blank strings and integer numbers survive, so ["a", 7, 1.5, "",
                    // null] yields ["a", "7"]; booleans and nested arrays or objects are skipped.
                    case JsonValueKind.Array:
                        foreach (var item in el.EnumerateArray())
                        {
                            // strings + numbers
                            if (item.ValueKind == JsonValueKind.String)
                            {
                                var s = item.GetString();
                                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
                            }
                            else if (item.ValueKind == JsonValueKind.Number && item.TryGetInt64(out var num))
                            {
                                list.Add(num.ToString());
                            }
                        }
                        break;

                    case JsonValueKind.String:
                        {
                            var s = el.GetString();
                            if (!string.IsNullOrWhiteSpace(s))
                                list.Add(s);
                            break;
                        }

                    // A lone fractional number such as 2.5 fails TryGetInt64 and gives an empty
                    // list.
                    case JsonValueKind.Number:
                        {
                            if (el.TryGetInt64(out var num))
                                list.Add(num.ToString());
                            break;
                        }
                }
            }
            catch
            {
                // ignorieren
            }

            return list;
        }

        // -------------------------
        // UI-/Infozeilen (eine Zeile pro Parameter + max. Items)
        // -------------------------

        /// <summary>
        /// Baut einen kompakten Info-Text aus Args, eine Zeile pro Parameter (max. maxItems).
        /// Arrays werden kompakt dargestellt (Top 3 + "…").
        /// </summary>
        public static string ToInfoString(
            IReadOnlyDictionary<string, JsonElement>? args,
            int maxItems = 10)
        {
            // Null or empty input gives an empty string, not null.
            if (args == null || args.Count == 0)
                return string.Empty;

            var items = new List<string>();

            foreach (var kv in args)
            {
                // The cap counts written lines only, and hidden or blank entries never reach the
                // list, so they do not use it up; a cap of zero or less yields an empty string.
                if (items.Count >= maxItems) break;

                var formatted = FormatInfoValue(kv.Value);
                // Nulls, objects, empty strings and arrays with nothing usable are dropped here.
                if (string.IsNullOrWhiteSpace(formatted)) continue;

                // Diese Keys niemals anzeigen
                if (kv.Key.Equals("additional_image_mediaIds", StringComparison.OrdinalIgnoreCase) ||
                    kv.Key.Equals("last_image", StringComparison.OrdinalIgnoreCase) ||
                    kv.Key.Equals("engine", StringComparison.OrdinalIgnoreCase))
                    continue;

                items.Add($"{kv.Key}: {formatted}");
            }

            // Lines follow the map's enumeration order, one "key: value" each, joined by "\n" with
            // no trailing newline.
            return string.Join("\n", items);
        }

        /// <summary>
        /// Returns null for anything not worth showing, which ToInfoString treats as a skip.
        /// </summary>
        private static string? FormatInfoValue(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Undefined:
                case JsonValueKind.Object:
                case JsonValueKind.Null:
                    return null;

                case JsonValueKind.String:
                case JsonValueKind.Number:
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return el.ToString();

                case JsonValueKind.Array:
                    {
                        // Arrays reuse ExtractStrings and show at most three items, so
                        // ["a","b","c","d"] becomes "a,b,c,…" while exactly three stay "a,b,c".
                        var parts = ExtractStrings(el);
                        if (parts.Count == 0) return null;

                        // Top 3 + "…"
                        if (parts.Count > 3)
                        {
                            parts = parts.Take(3).ToList();
                            parts.Add("…");
                        }

                        return string.Join(",", parts);
                    }

                default:
                    return null;
            }
        }
    }
}
