/*
 * Reads polymorphic path segment JSON, mapping the camel-cased type number to ArcData, BezierData
 * or LineData and populating the new instance from the buffered object.
 */
using Quaratia.Mivitor.Extensions;
using Quaratia.Mivitor.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Quaratia.Mivitor.Serialization;

internal class PathDataJsonConverter : JsonConverter
{
	private readonly string _PropertyName = nameof(PathData.Type).ToCamelCase();

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		throw new NotImplementedException();
	}


	public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
	{
		JObject item = JObject.Load(reader);
		PathDataType type = (PathDataType)(int)item[_PropertyName]!;
		object? targetType = null;
		switch (type)
		{
			case PathDataType.Arc:
				targetType = new ArcData();
				break;
			case PathDataType.Bezier:
				targetType = new BezierData();
				break;
			case PathDataType.Line:
				targetType = new LineData();
				break;
        }

		if (targetType is not null)
		{
			serializer.Populate(item.CreateReader(), targetType);
		}

		// Any other type number yields null here instead of an exception.
		return targetType;
	}

	public override bool CanConvert(Type objectType)
	{
		// Accepts PathData and every subtype, so a property declared as a concrete segment class
		// is also read here.
		return typeof(PathData).IsAssignableFrom(objectType);
	}
}
