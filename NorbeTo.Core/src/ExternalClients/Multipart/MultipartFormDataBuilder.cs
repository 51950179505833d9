/*
 * Turns an object's public readable properties into multipart/form-data by reflection. Build skips
 * properties marked MultipartIgnore or holding null, sends MultipartFile properties as file parts
 * under the attribute's field name or else the property name, and formats other values as
 * invariant-culture text. MultipartFormDataRequest collects the parts and owns the file streams it
 * opens from paths, so the caller disposes it once the request is sent; disposing also disposes
 * Content and the parts added to it.
 */
using System.Collections;
using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;

namespace NorbeTo.Core.ExternalClients.Multipart;

public static class MultipartFormDataBuilder
{
    public static MultipartFormDataRequest Build(object model)
    {
        if (model is null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        var form = new MultipartFormDataRequest();

        // Instance properties with a getter only; GetProperties does not guarantee declaration
        // order, so field order in the form can vary.
        var properties = model
            .GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(p => p.CanRead);

        foreach (var property in properties)
        {
            if (property.GetCustomAttribute<MultipartIgnoreAttribute>() is not null)
            {
                continue;
            }

            var value = property.GetValue(model);

            if (value is null)
            {
                continue;
            }

            var fileAttribute = property.GetCustomAttribute<MultipartFileAttribute>();

            if (fileAttribute is not null)
            {
                AddFiles(
                    form,
                    fileAttribute.FieldName ?? property.Name,
                    value);

                continue;
            }

            AddScalar(
                form,
                property.Name,
                value,
                property.PropertyType);
        }

        return form;
    }

    private static void AddFiles(
        MultipartFormDataRequest form,
        string fieldName,
        object value)
    {
        // Checked in this order; a string sequence is treated as file paths read from disk, so
        // ["a.png", "b.png"] yields two parts that share fieldName. Any other type throws below.
        if (value is MultipartFilePart part)
        {
            form.AddFile(fieldName, part.Content, part.FileName);
            return;
        }

        if (value is IEnumerable<MultipartFilePart> parts)
        {
            foreach (var item in parts)
            {
                // StreamContent parts supplied by the caller are added as they are, so they are
                // disposed with Content and not tracked in _disposables.
                form.AddFile(fieldName, item.Content, item.FileName);
            }

            return;
        }

        if (value is IEnumerable<string> paths)
        {
            foreach (var path in paths)
            {
                form.AddFile(fieldName, path);
            }

            return;
        }

        throw new InvalidOperationException(
            $"Multipart file field '{fieldName}' must be MultipartFilePart, IEnumerable<MultipartFilePart> or IEnumerable<string>.");
    }

    private static void AddScalar(
        MultipartFormDataRequest form,
        string fieldName,
        object value,
        Type declaredType)
    {
        // Strings are IEnumerable<char>, so they are excluded; other collections, byte[] included,
        // are rejected because Convert.ToString would produce the type name instead of the data.
        if (value is IEnumerable and not string)
        {
            throw new InvalidOperationException(
                $"Property '{fieldName}' is a collection. Mark it with [MultipartFile] or [MultipartIgnore].");
        }

        // Formatting follows the declared type with Nullable unwrapped; a Status? property holding
        // a member with value 2 is sent as "2".
        var type = Nullable.GetUnderlyingType(declaredType)
                   ?? declaredType;

        // Enums are sent as their integer value, bools as lowercase true/false instead of
        // True/False, and DateTime and DateTimeOffset in round-trip "O" form, which keeps
        // fractional seconds and the offset. Everything else goes through invariant culture, so
        // 1.5 stays "1.5" regardless of the current culture.
        var stringValue = type switch
        {
            _ when type.IsEnum =>
                Convert.ToInt32(value, CultureInfo.InvariantCulture)
                    .ToString(CultureInfo.InvariantCulture),

            _ when type == typeof(bool) =>
                (bool)value ? "true" : "false",

            _ when type == typeof(DateTime) =>
                ((DateTime)value).ToString("O", CultureInfo.InvariantCulture),

            _ when type == typeof(DateTimeOffset) =>
                ((DateTimeOffset)value).ToString("O", CultureInfo.InvariantCulture),

            _ =>
                Convert.ToString(value, CultureInfo.InvariantCulture)
                ?? throw new InvalidOperationException(
                    $"Cannot serialize property '{fieldName}'.")
        };

        form.AddString(fieldName, stringValue);
    }
}

public sealed class MultipartFormDataRequest : IDisposable
{
    /// <summary>
    /// Holds the file streams opened by the path overload so Dispose can release them.
    /// </summary>
    private readonly List<IDisposable> _disposables = [];

    /// <summary>
    /// A new MultipartFormDataContent built by its parameterless constructor, so its boundary is
    /// generated; callers send this instance as the request body.
    /// </summary>
    public MultipartFormDataContent Content { get; } = [];

    public void AddString(string name, string value)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Field name is required.", nameof(name));
        }

        // Обычно лучше пропускать null, а не вставлять строку "null".
        if (value is null)
        {
            return;
        }

        // StringContent defaults to UTF-8 text/plain.
        Content.Add(new StringContent(value), name);
    }

    public void AddFile(
        string name,
        string filePath,
        string contentType = "application/octet-stream")
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException(
                "Field name is required.",
                nameof(name));
        }

        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(
                "File path is required.",
                nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(
                $"File not found: {filePath}",
                filePath);
        }

        // The stream is tracked before it is wrapped, so Dispose still closes it if building the
        // header or adding the part throws afterwards.
        var stream = File.OpenRead(filePath);
        _disposables.Add(stream);

        var streamContent = new StreamContent(stream);
        streamContent.Headers.ContentType =
            new MediaTypeHeaderValue(contentType);

        // The part's filename is the last path segment; "scans/a.png" is sent with the file name
        // a.png.
        Content.Add(
            streamContent,
            name,
            Path.GetFileName(filePath));
    }

    public void AddFile(string name, StreamContent content, string fileName)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException(
                "Field name is required.",
                nameof(name));
        }

        if (content is null)
        {
            throw new ArgumentNullException(nameof(content));
        }

        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException(
                "File name is required.",
                nameof(fileName));
        }

        // After this the content belongs to Content and is disposed with it.
        Content.Add(
            content: content,
            name: name,
            fileName: fileName);
    }

    public void Dispose()
    {
        // Disposing Content first disposes each part and its stream; the tracked streams are then
        // disposed again, which FileStream allows.
        Content.Dispose();

        foreach (var item in _disposables)
        {
            item.Dispose();
        }

        // Clearing the list means a repeated Dispose has no tracked streams left to iterate.
        _disposables.Clear();
    }
}
