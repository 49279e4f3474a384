/*
 * Reads polymorphic fill JSON in two steps. The type number picks solid, gradient or pattern, and
 * for gradients a second gradientType number picks linear, radial or angular. The chosen instance
 * is populated from the buffered object, and any unmatched number yields null.
 */
using Quaratia.Mivitor.Extensions;
using Quaratia.Mivitor.Graphics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace Quaratia.Mivitor.Serialization;

internal class FillTypeJsonConverter : JsonConverter
{
	private readonly string _PropertyName = nameof(Fill.Type).ToCamelCase();
	private readonly string _GradientPropertyName = nameof(GradientFill.GradientType).ToCamelCase();

	public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
	{
		throw new NotImplementedException();
	}


	public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
	{
		JObject item = JObject.Load(reader);
		// A missing or non-numeric type property makes this cast throw rather than return null.
		FillType type = (FillType)(int)item[_PropertyName]!;
		object? targetType = null;
		switch (type)
		{
			case FillType.Solid:
				targetType = new SolidFill();
				break;
			case FillType.Gradient:
				targetType = DecideShape(item);
				break;
			case FillType.Pattern:
				targetType = new PatternFill();
				break;
        }

		if (targetType is not null)
		{
			serializer.Populate(item.CreateReader(), targetType);
		}

		return targetType;
	}

	/// <summary>
	/// Example: type Gradient with gradientType Radial gives a RadialGradientFill; an unlisted
	/// gradientType returns null, which skips Populate.
	/// </summary>
	private object? DecideShape(JObject item)
	{
		GradientType type = (GradientType)(int)item[_GradientPropertyName]!;
		return type switch
		{
			GradientType.Linear => new LinearGradientFill(),
			GradientType.Radial => new RadialGradientFill(),
			GradientType.Angular => new AngularGradientFill(),
			_ => null
		};
	}

	public override bool CanConvert(Type objectType)
	{
		return typeof(Fill).IsAssignableFrom(objectType);
	}
}
