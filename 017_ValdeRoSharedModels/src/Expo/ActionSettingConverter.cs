/*
 * Deserializes ActionSetting JSON into the subclass named by its numeric Type field.
 */
using System;
using ValdeRo.Model.NH.Expo.Typings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValdeRo.Shared.Models.Expo
{
    public class ActionSettingConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // Matches ActionSetting exactly and not its subclasses, so Populate below fills the
            // concrete object with default handling instead of re-entering this converter.
            return objectType == typeof(ActionSetting);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var jo = JObject.Load(reader);

            ActionSetting setting = null;
            // Type is read as an integer enum value. The switch mirrors ActionSetting.Get, so
            // unlisted types fall back to NavigationAction.
            var type = (ActionType)jo["Type"].Value<int>();
            switch (type)
            {
                case ActionType.ExternalUrl:
                    setting = new ExternalUrlAction();
                    break;
                case ActionType.ScrollPosition:
                    setting = new ScrollPositionAction();
                    break;
                case ActionType.NavigateTo:
                case ActionType.ScrollGlobally:
                case ActionType.ScrollIntoView:
                default:
                    setting = new NavigationAction();
                    break;
            }

            serializer.Populate(jo.CreateReader(), setting);
            return setting;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // This converter does not write JSON; the message directs serialization to the default
            // path.
            throw new NotImplementedException("Use default serialization");
        }
    }
}
