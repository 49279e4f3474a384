/*
 * Holds the shared serializer settings used to read mivitor JSON: camel-cased property names plus
 * the five discriminator converters.
 */
using Quaratia.Mivitor.Extensions;
using Quaratia.Mivitor.Graphics;
using Quaratia.Mivitor.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Quaratia.Mivitor.Serialization;

internal static class Settings
{
	/// <summary>
	/// Static and shared, so adding a converter here affects every deserialization that uses these
	/// settings.
	/// </summary>
	internal static readonly JsonSerializerSettings SerializerSettings = new()
	{
		ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
		Converters = new List<JsonConverter>()
		{
			new SceneItemTypeJsonConverter(), new EffectTypeJsonConverter(), new InlineTypeJsonConverter(),
			new PathDataJsonConverter(), new FillTypeJsonConverter()
		}
	};
}
