/*
 * Reads polymorphic scene item JSON. The camel-cased itemType number picks a layer, artboard,
 * connector or inline frame, or, for shapes, defers to a second type number naming one of six
 * shape classes. The instance is filled from the buffered object, and unknown numbers yield null.
 */
using Quaratia.Mivitor.Extensions;
using Quaratia.Mivitor.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Quaratia.Mivitor.Serialization;

internal class SceneItemTypeJsonConverter : JsonConverter
{
	/// <summary>
	/// Shapes carry two discriminators: itemType for the scene item kind and type for the shape
	/// kind.
	/// </summary>
	private readonly string _PropertyName = nameof(SceneItem.ItemType).ToCamelCase();
	private readonly string _ShapePropertyName = nameof(Shape.Type).ToCamelCase();

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		throw new NotImplementedException();
	}


	public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
	{
		JObject item = JObject.Load(reader);
		SceneItemType type = (SceneItemType)(int)item[_PropertyName]!;
		object? targetType = null;
		switch (type)
		{
			case SceneItemType.Shape:
				targetType = DecideShape(item);
				break;
			case SceneItemType.Layer:
				targetType = new Layer();
				break;
			case SceneItemType.Artboard:
				targetType = new Artboard();
				break;
            case SceneItemType.Connector:
                targetType = new Connector();
                break;
            case SceneItemType.InlineFrame:
                targetType = new InlineFrame();
                break;
        }

        if (targetType is not null)
		{
			serializer.Populate(item.CreateReader(), targetType);
		}

		return targetType;
	}

	private object? DecideShape(JObject item)
	{
		ShapeType type = (ShapeType)(int)item[_ShapePropertyName]!;
		return type switch
		{
			ShapeType.Rect => new RectShape(),
			ShapeType.Ellipse => new EllipseShape(),
			ShapeType.Path => new PathShape(),
			ShapeType.Line => new LineShape(),
			ShapeType.Image => new ImageShape(),
			ShapeType.Symbol => new SymbolShape(),
			_ => null
		};
	}

	public override bool CanConvert(Type objectType)
	{
        // Only the two base types match exactly, so properties declared as a concrete class such
        // as Layer or RectShape use the default contract instead.
        return objectType == typeof(SceneItem) || objectType == typeof(Shape);
	}
}
