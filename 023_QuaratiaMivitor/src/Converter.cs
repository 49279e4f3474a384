/*
 * Bridges mivitor JSON and the diagram model both ways. Reading deserializes a Root with the
 * shared polymorphic settings and lets IntermediateFormatConverter add objects to the caller's
 * diagram. Writing builds a Root from diagram objects, serializes it with camel-cased names and
 * prepends a marker line.
 */
using Quaratia.Mivitor.MivitorToRP;
using Quaratia.Mivitor.RPToMivitor;
using Quaratia.Mivitor.Graphics;
using Quaratia.Mivitor.Serialization;
using Quaratia.DocumentModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Quaratia.Mivitor;

public static class Converter 
{
    public static readonly Version MivitorVersion = new("1.2.0");

	public static Diagram AddObjectsFromJson(string rootJson, Diagram diagram)
	{
		Root? root = JsonConvert.DeserializeObject<Root>(rootJson, Settings.SerializerSettings);

		if (root != null)
		{
			// Convert to diagram objects
            var converter = new IntermediateFormatConverter(root, new IntermediateFormatConverterOptions() { ImportArtboardsAsLayers = true });
			converter.Run(diagram);
        }

		return diagram;
    }

	public static string ConvertToMivitorString(IEnumerable<DiagramObject> rpObjects)
	{
		Root root = RPFormatConverter.ConvertToMivitor(rpObjects);
		// Only the camel-case resolver is set here, so the read-side type converters take no part
		// in writing.
		JsonSerializerSettings serializerSettings = new()
		{
			ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
		};

		var jsonStr = JsonConvert.SerializeObject(root, serializerSettings);
        string prefix = "// mivitor" + Environment.NewLine;

        return prefix + jsonStr;
    }
}
