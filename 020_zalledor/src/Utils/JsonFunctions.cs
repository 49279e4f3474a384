/*
 * Holds shared JSON settings for two serializers and async helpers for writing nested structures
 * with a Newtonsoft JsonWriter. DEFAULT_JSON_SERIALIZER_OPTIONS configures System.Text.Json, while
 * SerializerSettings configures Newtonsoft and is also used by JsonpResult and Serialize.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace zalledor.Utils;

public static class JsonFunctions
{
    public static readonly JsonSerializerOptions DEFAULT_JSON_SERIALIZER_OPTIONS = new()
    {
        PropertyNameCaseInsensitive = true, Converters = { new JsonMicrosoftDateTimeConverter() }
    };

    public static string Serialize(object o)
    {
        return JsonConvert.SerializeObject(o, SerializerSettings);
    }

    /// <summary>
    /// The end token is written only after action completes; if action throws, the object is left
    /// open.
    /// </summary>
    public static async Task Object(this JsonWriter writer, Func<Task> action)
    {
        await writer.WriteStartObjectAsync();
        await action();
        await writer.WriteEndObjectAsync();
    }

    /// <summary>
    /// Writes the start token now and hands the matching end-token write to an AsyncTrapper, so the
    /// caller closes the object by disposing the returned value, typically with await using.
    /// </summary>
    public static async Task<IAsyncDisposable> TrapObject(this JsonWriter writer)
    {
        await writer.WriteStartObjectAsync();
        return new AsyncTrapper(async () =>
        {
            await writer.WriteEndObjectAsync();
        });
    }

    public static async Task Array(this JsonWriter writer, Func<Task> action)
    {
        await writer.WriteStartArrayAsync();
        await action();
        await writer.WriteEndArrayAsync();
    }

    public static async Task<IAsyncDisposable> TrapArray(this JsonWriter writer)
    {
        await writer.WriteStartArrayAsync();
        return new AsyncTrapper(async () =>
        {
            await writer.WriteEndArrayAsync();
        });
    }

    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        ContractResolver = new DefaultContractResolver(),
        DateFormatHandling = DateFormatHandling.MicrosoftDateFormat
    };
}
