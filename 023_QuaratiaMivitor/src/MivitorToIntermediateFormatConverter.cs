/*
 * Deserializes a Mivitor scene from JSON and hands it to IntermediateFormatConverter, whose Run
 * writes into the given diagram. The JSON is read with camel-case property names and the custom
 * converters registered in one shared settings object. The page and string overloads each narrow
 * their input and forward to the Root overload.
 */
using System;
using Quaratia.Mivitor.Graphics;
using JsonSerializerSettings = Newtonsoft.Json.JsonSerializerSettings;
using NewtonsoftJsonConvert = Newtonsoft.Json.JsonConvert;
using CamelCasePropertyNamesContractResolver = Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver;
using Quaratia.Mivitor.Serialization;
using System.Collections.Generic;
using Newtonsoft.Json;
using Quaratia.DocumentModel;

namespace Quaratia.Mivitor
{
    public class IntermediateFormatConverterOptions
    {
        /// <summary>
        /// Starts false, and a caller passing null options gets a fresh instance with this default.
        /// </summary>
        public bool ImportArtboardsAsLayers { get; set; } = false;
    }

    public class IntermediateFormat
    {
        public static Version MivitorVersion = new Version("1.1.0");

        /// <summary>
        /// Shared by every string-based conversion, so all JSON is read with the same naming and
        /// converters.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings =
            new JsonSerializerSettings()
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                Converters =
                    new List<JsonConverter>()
                    {
                        new SceneItemTypeJsonConverter(),
                        new EffectTypeJsonConverter(),
                        new InlineTypeJsonConverter(),
                        new PathDataJsonConverter(),
                        new FillTypeJsonConverter()
                    }
            };

        public static void Convert(string rootJson, Page page, IntermediateFormatConverterOptions options = null)
        {
            // A page is converted through its diagram.
            Convert(rootJson, page.Diagram, options);
        }

        public static void Convert(string rootJson, Diagram diagram, IntermediateFormatConverterOptions options = null)
        {
            Convert(NewtonsoftJsonConvert.DeserializeObject<Root>(rootJson, SerializerSettings), diagram, options);
        }

        /// <summary>
        /// A null scene, which DeserializeObject returns for the JSON literal null, makes the call
        /// a no-op.
        /// </summary>
        public static void Convert(Root scene, Diagram diagram, IntermediateFormatConverterOptions options = null)
        {
            if (scene == null)
                return;

            var isc2 = new IntermediateFormatConverter(scene, options ?? new IntermediateFormatConverterOptions());
            isc2.Run(diagram);
        }
    }
}
