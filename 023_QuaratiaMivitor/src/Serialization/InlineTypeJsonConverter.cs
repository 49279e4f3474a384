/*
 * Reads polymorphic inline-text JSON, creating a Run or Span from the camel-cased type number and
 * populating it from the buffered object; other numbers give null.
 */
using Quaratia.Mivitor.Extensions;
using Quaratia.Mivitor.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Quaratia.Mivitor.Serialization;

internal class InlineTypeJsonConverter : JsonConverter
{
	private readonly string _PropertyName = nameof(Inline.Type).ToCamelCase();

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		throw new NotImplementedException();
	}


	public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
	{
		JObject item = JObject.Load(reader);
		InlineType type = (InlineType)(int)item[_PropertyName]!;
		object? targetType = null;
		switch (type)
		{
			case InlineType.Run:
				targetType = new Run();
				break;
			case InlineType.Span:
				targetType = new Span();
				break;
        }

		if (targetType is not null)
		{
			// Populate on an already created instance does not route the root object back through
			// this converter, even though CanConvert accepts subtypes.
			serializer.Populate(item.CreateReader(), targetType);
		}

		return targetType;
	}

	public override bool CanConvert(Type objectType)
	{
		return typeof(Inline).IsAssignableFrom(objectType);
	}
}
