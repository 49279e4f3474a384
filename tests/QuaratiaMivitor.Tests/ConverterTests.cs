/*
 * Converts a JSON scene into diagram objects and back into a string made of a "// mivitor" header
 * line followed by the scene JSON. The tests cover the round trip of geometry, fills, text runs
 * and path points, and the shifting of objects so none lies left of or above the page. They also
 * cover tolerance for an empty sub-path and a connector whose end is missing, and input that is
 * JSON null.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.Mivitor;
using Xunit;

namespace QuaratiaMivitor.Tests
{
    public class ConverterTests
    {
        // Item types and shape types are numbers: Shape = 0; Rect = 0, Path = 2; Run = 0; Line = 2.
        private const string SCENE = @"{ ""scene"": { ""items"": [
            { ""itemType"": 0, ""type"": 0, ""id"": ""r1"", ""name"": ""Box"", ""visible"": true, ""opacity"": 1, ""strokeThickness"": 1,
              ""rect"": { ""location"": { ""x"": 10, ""y"": 20 }, ""size"": { ""width"": 100, ""height"": 50 } },
              ""backgroundFills"": [ { ""type"": 0, ""enabled"": true, ""color"": { ""r"": 1, ""g"": 0, ""b"": 0, ""a"": 1 } } ] },
            { ""itemType"": 0, ""type"": 0, ""id"": ""t1"", ""name"": ""Label"", ""visible"": true,
              ""rect"": { ""location"": { ""x"": 10, ""y"": 90 }, ""size"": { ""width"": 200, ""height"": 30 } },
              ""text"": { ""paragraphs"": [ { ""inlines"": [ { ""type"": 0, ""text"": ""Hello scene"", ""size"": 16, ""family"": ""Arial"", ""weight"": 700,
                ""textColor"": { ""r"": 0, ""g"": 0, ""b"": 0, ""a"": 1 } } ] } ] } },
            { ""itemType"": 0, ""type"": 2, ""id"": ""p1"", ""name"": ""Triangle"", ""visible"": true,
              ""rect"": { ""location"": { ""x"": 200, ""y"": 0 }, ""size"": { ""width"": 80, ""height"": 60 } },
              ""paths"": [ { ""closed"": true, ""data"": [ { ""type"": 2, ""to"": { ""x"": 0.5, ""y"": 0 } },
                { ""type"": 2, ""to"": { ""x"": 1, ""y"": 1 } }, { ""type"": 2, ""to"": { ""x"": 0, ""y"": 1 } } ] } ] }
        ] } }";

        private static Diagram NewDiagram() => new Page(new DesignDocument()).Diagram;

        /// <summary>
        /// Checks the header, then parses everything after the first newline as JSON.
        /// </summary>
        private static JObject Parse(string mivitor)
        {
            Assert.StartsWith("// mivitor", mivitor);
            return JObject.Parse(mivitor.Substring(mivitor.IndexOf('\n') + 1));
        }

        [Fact]
        public void SceneConvertsToObjectsAndBack()
        {
            // `AddObjectsFromJson` returns the diagram it was given, now filled.
            var diagram = Converter.AddObjectsFromJson(SCENE, NewDiagram());

            Assert.Equal(new[] { "Box", "Label", "Triangle" }, diagram.DiagramObjects.Select(o => o.Name));
            // All three items, the text label included, become `VectorShape` objects.
            Assert.All(diagram.DiagramObjects, o => Assert.IsType<VectorShape>(o));
            Assert.Equal("Hello scene", diagram.DiagramObjects[1].AttributedString.Text);

            var items = (JArray)Parse(Converter.ConvertToMivitorString(diagram.DiagramObjects))["scene"]["items"];
            Assert.Equal(3, items.Count);

            var box = items[0];
            Assert.Equal(0, (int)box["type"]);
            // The box's location and size come back unchanged as 10, 20, 100, 50.
            Assert.Equal(new[] { 10.0, 20.0, 100.0, 50.0 }, new[] { box["rect"]["location"]["x"], box["rect"]["location"]["y"], box["rect"]["size"]["width"], box["rect"]["size"]["height"] }.Select(v => (double)v));
            Assert.Equal(1.0, (double)box["backgroundFills"][0]["color"]["r"]);

            var run = items[1]["text"]["paragraphs"][0]["inlines"][0];
            Assert.Equal("Hello scene", (string)run["text"]);
            Assert.Equal(16.0, (double)run["size"]);
            Assert.Equal(700, (int)run["weight"]);

            var path = items[2];
            Assert.Equal(2, (int)path["type"]);
            Assert.Equal(200.0, (double)path["rect"]["location"]["x"]);
            Assert.Equal(80.0, (double)path["rect"]["size"]["width"]);
            var points = path["paths"][0]["data"].Select(d => ((double)d["to"]["x"], (double)d["to"]["y"]));
            // The path points keep their values between 0 and 1 and their order through the round
            // trip.
            Assert.Equal(new[] { (0.5, 0.0), (1.0, 1.0), (0.0, 1.0) }, points);
            Assert.True((bool)path["paths"][0]["closed"]);
        }

        [Fact]
        public void ObjectsAboveOrLeftOfThePageAreMovedOntoIt()
        {
            // Only the box moves, to x -15, so it becomes the leftmost object.
            var scene = SCENE.Replace(@"""x"": 10, ""y"": 20", @"""x"": -15, ""y"": 20");

            var diagram = Converter.AddObjectsFromJson(scene, NewDiagram());

            Assert.Equal(0, diagram.Bounds.X);
            // Every object shifts right by 15: -15 becomes 0, 10 becomes 25, and 200 becomes 215.
            // Y is unchanged because the triangle already sits at 0.
            Assert.Equal(new[] { 0.0, 25.0, 215.0 }, diagram.DiagramObjects.Select(o => o.Rect.X));
            Assert.Equal(new[] { 20.0, 90.0, 0.0 }, diagram.DiagramObjects.Select(o => o.Rect.Y));
        }

        [Fact]
        public void EmptySubPathAndConnectorToAMissingItemDoNotStopTheConversion()
        {
            // Connector = 3.
            var scene = SCENE.Replace(@"""y"": 1 } } ] } ] }", @"""y"": 1 } } ] }, { ""closed"": false, ""data"": [] } ] },
            { ""itemType"": 3, ""id"": ""c1"", ""name"": ""Link"", ""startObjId"": ""p1"", ""endObjId"": ""gone"" }");

            var diagram = Converter.AddObjectsFromJson(scene, NewDiagram());

            Assert.Equal(new[] { "Box", "Label", "Triangle", "Link" }, diagram.DiagramObjects.Select(o => o.Name));
            var link = Assert.IsType<Connector>(diagram.DiagramObjects[3]);
            // The start id resolves to the triangle object, and the unknown end is left null
            // instead of failing the conversion.
            Assert.Same(diagram.DiagramObjects[2], link.StartObj);
            Assert.Null(link.EndObj);
        }

        [Fact]
        public void JsonThatIsNullAddsNothing()
        {
            var diagram = NewDiagram();

            // JSON null returns the same diagram with nothing added.
            Assert.Same(diagram, Converter.AddObjectsFromJson("null", diagram));
            Assert.Empty(diagram.DiagramObjects);
        }
    }
}
