using System.Text.Json;
using System.Text.Json.Serialization;

namespace MellaDex.Communication;

/// <summary>
/// The one set of JSON options for server messages, the stored payloads and the cache: names match
/// case-insensitively, numbers may come as strings, and string fields take numbers or booleans.
/// </summary>
public static class JsonOpts
{
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        Converters = { new FlexibleStringConverter() },
    };
}
