/*
 * Makes JSON serialization fail loudly whenever a database object reaches it.
 */
using System;
using ValdeRo.Model.NH;
using Newtonsoft.Json;

namespace ValdeRo.Shared.Models.Expo
{
    public class DebugConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // IsSubclassOf excludes DapperObject itself, so only derived types are caught.
            return objectType.IsSubclassOf(typeof(DapperObject));
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Reading and writing both throw, so registering this converter turns any such
            // conversion into an InvalidOperationException.
            throw new InvalidOperationException("shouldn't be converting a dapper object to json");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new InvalidOperationException("shouldn't be converting a dapper object to json");
        }
    }
}
