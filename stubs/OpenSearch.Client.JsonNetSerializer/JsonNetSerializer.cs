// Stands in for the OpenSearch.Client.JsonNetSerializer package, which is not served here: the
// source serializer that writes and reads documents and values with Json.NET, using the settings
// the caller's factory builds (converters, null handling).
using Newtonsoft.Json;
using OpenSearch.Net;

namespace OpenSearch.Client.JsonNetSerializer
{
    public class JsonNetSerializer : IOpenSearchSerializer
    {
        private readonly JsonSerializer _Serializer;

        public JsonNetSerializer(IOpenSearchSerializer builtinSerializer, IConnectionSettingsValues connectionSettings,
            Func<JsonSerializerSettings> jsonSerializerSettingsFactory = null)
        {
            _Serializer = JsonSerializer.Create(jsonSerializerSettingsFactory?.Invoke() ?? new JsonSerializerSettings());
        }

        public object Deserialize(Type type, Stream stream)
        {
            using var reader = new JsonTextReader(new StreamReader(stream));
            return _Serializer.Deserialize(reader, type);
        }

        public T Deserialize<T>(Stream stream) => (T)Deserialize(typeof(T), stream);

        public void Serialize<T>(T data, Stream stream, SerializationFormatting formatting = SerializationFormatting.None)
        {
            using var writer = new StreamWriter(stream, leaveOpen: true);
            using var jsonWriter = new JsonTextWriter(writer) { Formatting = formatting == SerializationFormatting.Indented ? Formatting.Indented : Formatting.None };
            _Serializer.Serialize(jsonWriter, data, data?.GetType() ?? typeof(T));
        }
    }
}
