/*
 * Reads polymorphic effect JSON. The camel-cased type number picks Blur or Shadow, and the
 * serializer then fills that instance from the buffered object. Unknown type numbers give null.
 */
using Quaratia.Mivitor.Extensions;
using Quaratia.Mivitor.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Quaratia.Mivitor.Serialization;

internal class EffectTypeJsonConverter : JsonConverter
{
	private readonly string _PropertyName = nameof(Effect.Type).ToCamelCase();

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		throw new NotImplementedException();
	}


	public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
	{
		// The whole object is buffered first because the discriminator must be read before a
		// target exists; CreateReader then replays it for Populate.
		JObject item = JObject.Load(reader);
		EffectType type = (EffectType)(int)item[_PropertyName]!;
		object? targetType = null;
		switch (type)
		{
			case EffectType.Blur:
				targetType = new Blur();
				break;
			case EffectType.Shadow:
				targetType = new Shadow();
				break;
        }

		if (targetType is not null)
		{
			serializer.Populate(item.CreateReader(), targetType);
		}

		return targetType;
	}

	public override bool CanConvert(Type objectType)
	{
		return typeof(Effect).IsAssignableFrom(objectType);
	}
}
