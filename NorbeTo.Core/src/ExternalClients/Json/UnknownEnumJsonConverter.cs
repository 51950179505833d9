/*
 * A System.Text.Json converter factory that reads enums leniently, turning unrecognized strings,
 * numbers without a defined member, and any other token into a fallback value instead of throwing.
 * The factory builds a generic inner converter for each enum type, or a nullable wrapper that maps
 * JSON null to null and delegates everything else. The fallback is the member named Unknown,
 * matched case-insensitively, when the enum has one, otherwise default(TEnum). Writing always
 * emits a string, passed through the naming policy when one is set.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorbeTo.Core.ExternalClients.Json;

public sealed class UnknownEnumJsonConverter : JsonConverterFactory
{
    private readonly JsonNamingPolicy? _namingPolicy;
    private readonly bool _allowIntegerValues;

    public UnknownEnumJsonConverter(
        JsonNamingPolicy? namingPolicy = null,
        bool allowIntegerValues = true)
    {
        _namingPolicy = namingPolicy;
        _allowIntegerValues = allowIntegerValues;
    }

    public override bool CanConvert(Type typeToConvert)
    {
        // Unwraps Nullable<T>, so an enum? property is claimed by this factory too.
        var type = Nullable.GetUnderlyingType(typeToConvert) ?? typeToConvert;

        return type.IsEnum;
    }

    public override JsonConverter CreateConverter(
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var underlyingType = Nullable.GetUnderlyingType(typeToConvert)
                         ?? typeToConvert;

        // Picks the wrapper for Nullable<T> so a null token can become null rather than the
        // fallback. Both inner types take the arguments (namingPolicy, allowIntegerValues) in that
        // order.
        var converterType = Nullable.GetUnderlyingType(typeToConvert) is null
            ? typeof(UnknownEnumJsonConverterInner<>).MakeGenericType(underlyingType)
            : typeof(NullableUnknownEnumJsonConverterInner<>).MakeGenericType(underlyingType);

        return (JsonConverter)Activator.CreateInstance(
            converterType,
            _namingPolicy,
            _allowIntegerValues)!;
    }

    /// <summary>
    /// Example: enum { Unknown, Image } falls back to Unknown; enum { Image = 1, Video = 2 } falls
    /// back to 0, which is not a defined member.
    /// </summary>
    private static TEnum GetFallbackValue<TEnum>() where TEnum : struct, Enum
        => Enum.TryParse<TEnum>("Unknown", ignoreCase: true, out var value)
            ? value
            : default;

    private sealed class UnknownEnumJsonConverterInner<TEnum> : JsonConverter<TEnum>
        where TEnum : struct, Enum
    {
        private readonly JsonNamingPolicy? _namingPolicy;
        private readonly bool _allowIntegerValues;
        private readonly TEnum _fallbackValue = GetFallbackValue<TEnum>();

        public UnknownEnumJsonConverterInner(
            JsonNamingPolicy? namingPolicy,
            bool allowIntegerValues)
        {
            _namingPolicy = namingPolicy;
            _allowIntegerValues = allowIntegerValues;
        }

        public override TEnum Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                var stringValue = reader.GetString();

                if (string.IsNullOrWhiteSpace(stringValue))
                {
                    return _fallbackValue;
                }

                // Enum.TryParse also accepts numeric text and comma-separated names, so a string
                // token like "2" or "Image, Video" is resolved here.
                if (Enum.TryParse(stringValue, ignoreCase: true, out TEnum value))
                {
                    return value;
                }

                // A second pass for wire names that differ from the member name; with a snake_case
                // policy, "image_file" matches the member ImageFile.
                if (_namingPolicy is not null)
                {
                    foreach (var candidate in Enum.GetValues<TEnum>())
                    {
                        if (string.Equals(
                                _namingPolicy.ConvertName(candidate.ToString()),
                                stringValue,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            return candidate;
                        }
                    }
                }

                return _fallbackValue;
            }

            // The number is read as Int64, turned back into invariant text for Enum.TryParse, and
            // accepted only if it is a defined member; 7 for an enum without a member 7 gives the
            // fallback. Fractional or out-of-range numbers fail TryGetInt64 and fall back too.
            // When integers are disallowed, numbers go on to the skip below.
            if (_allowIntegerValues && reader.TokenType == JsonTokenType.Number)
            {
                if (reader.TryGetInt64(out var numberValue) &&
                    Enum.TryParse(
                        numberValue.ToString(CultureInfo.InvariantCulture),
                        out TEnum value) &&
                    Enum.IsDefined(value))
                {
                    return value;
                }

                return _fallbackValue;
            }

            // Parsing the value consumes the whole token, including a full object or array, so the
            // reader is left after the value as a converter must leave it. The result is
            // discarded.
            using var document = JsonDocument.ParseValue(ref reader);

            return _fallbackValue;
        }

        public override void Write(
            Utf8JsonWriter writer,
            TEnum value,
            JsonSerializerOptions options)
        {
            // Emits the name even when allowIntegerValues is true; a value with no member name is
            // written as its digits inside a string.
            writer.WriteStringValue(
                _namingPolicy?.ConvertName(value.ToString()) ??
                value.ToString());
        }
    }

    private sealed class NullableUnknownEnumJsonConverterInner<TEnum>
        : JsonConverter<TEnum?>
        where TEnum : struct, Enum
    {
        private readonly UnknownEnumJsonConverterInner<TEnum> _innerConverter;

        public NullableUnknownEnumJsonConverterInner(
            JsonNamingPolicy? namingPolicy,
            bool allowIntegerValues)
        {
            _innerConverter = new UnknownEnumJsonConverterInner<TEnum>(
                namingPolicy,
                allowIntegerValues);
        }

        public override TEnum? Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Maps null explicitly; passed to the inner converter, a null token would come back as
            // the fallback.
            if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }

            return _innerConverter.Read(
                ref reader,
                typeof(TEnum),
                options);
        }

        public override void Write(
            Utf8JsonWriter writer,
            TEnum? value,
            JsonSerializerOptions options)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            _innerConverter.Write(
                writer,
                value.Value,
                options);
        }
    }
}
