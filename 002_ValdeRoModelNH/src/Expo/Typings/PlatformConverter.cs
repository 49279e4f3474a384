/*
 * Deserializes the abstract Platform from JSON. It reads the Type number, creates a WebPlatform or
 * a MobilePlatform, and lets the serializer fill that instance. Only reading is supported.
 */
namespace ValdeRo.Model.NH.Expo.Typings
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System;

    public class PlatformConverter : JsonConverter
    {
        /// <summary>
        /// The match is on Platform exactly, so the converter applies where the declared type is
        /// Platform and not where a subclass is declared.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(Platform);
        }


        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jo = JObject.Load(reader);

            Platform platform = null;

            var platformType = (PlatformType)(jo["Type"].Value<int>());

            // Any type other than Web, MobileApple included, yields a MobilePlatform.
            switch (platformType)
            {
                case PlatformType.Web:
                    platform = new WebPlatform(); break;
                case PlatformType.Mobile:
                default:
                    platform = new MobilePlatform(); break;
            }

            // Populate the rest of the object.
            serializer.Populate(jo.CreateReader(), platform);

            // Constructor defaults remain for any property missing from the JSON. Type is also
            // populated, but its setter discards the value, so Type follows the populated Device.
            return platform;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotImplementedException("Use default serialization");
        }
    }
}
