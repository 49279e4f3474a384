/*
 * Drives the clickthrough endpoints of a running server over HTTP, using the ZalledorServer
 * fixture that xUnit shares across the tests of this class. Each test signs in as admin and
 * creates its own clickthrough, and that shortcut goes into every expo path, so the tests never
 * touch each other's artboards. Artboards arrive as multipart image uploads or as a design-app
 * sync with a manifest, and JSON posts change them. GetStaticContent then returns the project,
 * artboards, masters, assets, thumbnails and image links keyed by artboard id, and the tests check
 * the results there. Png and Chunk build small PNG files by hand, so the tests need no image
 * files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace zalledor.Tests
{
    // Clickthrough prototypes (expo/{action}/{shortcut}, gei/...): artboards, hotspots, masters and
    // the design-app sync, kept in the Dapper Expo tables and the storage.
    public class ExpoJobsTests : IClassFixture<ZalledorServer>
    {
        private readonly ZalledorServer _Server;

        public ExpoJobsTests(ZalledorServer server)
        {
            _Server = server;
        }

        [Fact]
        public async Task ClickthroughWithTwoArtboardsAndAHotspotIsServedBack()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await CreateClickthroughAsync(admin, "Checkout flow");
            var home = Png(40, 30, 255, 0, 0);
            // Both files go up in one request, and the ids come back in upload order.
            var added = await AddArtboardsAsync(admin, shortcut, ("home.png", home), ("detail.png", Png(600, 700, 0, 0, 255)));
            var (a, b) = (added[0], added[1]);

            // A hotspot starting at (5, 6) and sized 20 × 10 on artboard a, whose setting targets
            // artboard b.
            var hotspot = await PostJsonAsync(admin, $"expo/AddHotspot/{shortcut}", new JObject
            {
                ["tag"] = "t1", ["artboardId"] = a,
                ["hotspot"] = new JObject { ["Start"] = new JObject { ["X"] = 5, ["Y"] = 6 }, ["Dimensions"] = new JObject { ["Width"] = 20, ["Height"] = 10 } },
                ["setting"] = new JObject { ["Type"] = 6, ["TargetArtboardId"] = b, ["Interaction"] = new JObject { ["Type"] = 0 } },
            });
            Assert.True(hotspot.Value<bool>("success"), hotspot.ToString());
            Assert.Equal("t1", hotspot["data"].Value<string>("tagVal"));

            var content = (await ZalledorServer.GetJsonAsync(admin, $"expo/GetStaticContent/{shortcut}"))["data"];
            // The project keeps its artboards in upload order.
            Assert.Equal(new[] { a, b }, content["project"]["ArtboardIds"].Values<string>());
            Assert.Equal("Checkout flow", content["project"].Value<string>("ProjectName"));
            // The hotspot is the only action on a and sits under a key of its own, which is why
            // Single is taken over the properties.
            var action = content["artboards"][a]["ActionPool"]["Actions"].Values<JProperty>().Single().Value;
            Assert.Equal(b, action["Setting"].Value<string>("TargetArtboardId"));
            // The stored hotspot holds an end point, not a size: X is 5 + 20 = 25.
            Assert.Equal(25, action["Hotspot"]["End"].Value<int>("X"));
            // The width comes from the IHDR header of the uploaded PNG.
            Assert.Equal(600, content["assets"][b]["Dimensions"].Value<int>("Width"));
            // Only the large artboard gets a thumbnail; the image link serves the uploaded file.
            Assert.Equal(JTokenType.Null, content["thumbnails"][a].Type);
            Assert.NotEqual(JTokenType.Null, content["thumbnails"][b].Type);
            // A fresh client with no sign-in fetches the image link, so the link is served without
            // a session.
            using var anonymous = _Server.CreateClient();
            Assert.Equal(home, await anonymous.GetByteArrayAsync(content["images"].Value<string>(a)));
        }

        [Fact]
        public async Task ArtboardWithAnUpperCaseExtensionIsReadAsAnImage()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await CreateClickthroughAsync(admin, "Upper case");
            // This is the same 600 × 700 image as in the first test. Only the file extension is in
            // upper case.
            var id = (await AddArtboardsAsync(admin, shortcut, ("DETAIL.PNG", Png(600, 700, 0, 0, 255))))[0];

            var content = (await ZalledorServer.GetJsonAsync(admin, $"expo/GetStaticContent/{shortcut}"))["data"];
            // Dimensions and a thumbnail are expected just as for the lowercase .png upload.
            Assert.Equal(600, content["assets"][id]["Dimensions"].Value<int>("Width"));
            Assert.NotEqual(JTokenType.Null, content["thumbnails"][id].Type);
        }

        [Fact]
        public async Task SvgArtboardIsTakenUnlessItHoldsAScript()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await CreateClickthroughAsync(admin, "Vector");
            // {0} is a slot for attributes on the root element and {1} is a slot for content after
            // the rect, so one template yields the plain form and both scripted forms.
            const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"8\" height=\"8\"{0}><rect width=\"8\" height=\"8\"/>{1}</svg>";
            // The helper asserts success, so the plain SVG has to be accepted.
            await AddArtboardsAsync(admin, shortcut, ("plain.svg", Encoding.UTF8.GetBytes(string.Format(svg, "", ""))));
            // One variant adds a script element and the other adds an onload attribute on the
            // root.
            foreach (var scripted in new[] { string.Format(svg, "", "<script type=\"text/javascript\">var a = 1;</script>"), string.Format(svg, " onload=\"var a = 1;\"", "") })
            {
                // This is posted directly, not through AddArtboardsAsync, because that helper
                // would fail the test on the expected refusal.
                using var form = new MultipartFormDataContent { { new ByteArrayContent(Encoding.UTF8.GetBytes(scripted)), "fileData", "scripted.svg" } };
                using var response = await admin.PostAsync($"expo/AddArtboard/{shortcut}", form);
                Assert.False(JObject.Parse(await response.Content.ReadAsStringAsync()).Value<bool>("success"), scripted);
            }
        }

        [Fact]
        public async Task MasterWithItsHotspotIsSharedCopiedAndRemoved()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await CreateClickthroughAsync(admin, "Masters");
            var added = await AddArtboardsAsync(admin, shortcut, ("a.png", Png(20, 20, 1, 2, 3)), ("b.png", Png(20, 20, 4, 5, 6)));
            var (a, b) = (added[0], added[1]);

            // The master is created from artboard a. RemoveMaster later takes it off a.
            var master = (await PostJsonAsync(admin, $"expo/CreateMaster/{shortcut}", new JObject { ["name"] = "Header", ["artboardId"] = a }))["data"]["Master"].Value<string>("Id");
            // The hotspot is attached to the master and not to an artboard, so it moves with the
            // master and with its copy.
            await PostJsonAsync(admin, $"expo/AddHotspot/{shortcut}", new JObject
            {
                ["masterId"] = master,
                ["hotspot"] = new JObject { ["Start"] = new JObject { ["X"] = 0, ["Y"] = 0 }, ["Dimensions"] = new JObject { ["Width"] = 10, ["Height"] = 5 } },
                ["setting"] = new JObject { ["Type"] = 5, ["Url"] = "http://example.com/help", ["Interaction"] = new JObject { ["Type"] = 0 } },
            });
            // The same master is placed on artboard b as well.
            await PostJsonAsync(admin, $"expo/AddMaster/{shortcut}", new JObject { ["artboardId"] = b, ["masterId"] = master });
            // The copy's name gets _copy appended, and the copy carries the master's hotspot.
            var copy = (await PostJsonAsync(admin, $"expo/CopyMaster/{shortcut}", new JObject { ["masterId"] = master }))["data"]["Master"];
            Assert.Equal("Header_copy", copy.Value<string>("Name"));
            Assert.Equal("http://example.com/help", copy["Actions"].Values<JProperty>().Single().Value["Setting"].Value<string>("Url"));
            await PostJsonAsync(admin, $"expo/RemoveMaster/{shortcut}", new JObject { ["artboardId"] = a, ["masterId"] = master });

            var content = (await ZalledorServer.GetJsonAsync(admin, $"expo/GetStaticContent/{shortcut}"))["data"];
            // After removal, a lists no master while b keeps the original. The copy stays in the
            // masters list even though no artboard uses it.
            Assert.Empty(content["artboards"][a]["MasterIds"]);
            Assert.Equal(new[] { master }, content["artboards"][b]["MasterIds"].Values<string>());
            // The names are sorted because the order of the masters is not asserted.
            Assert.Equal(new[] { "Header", "Header_copy" }, content["masters"].Values<JProperty>().Select(m => m.Value.Value<string>("Name")).OrderBy(n => n));
        }

        [Fact]
        public async Task DesignAppSyncCreatesThenRevisesTheArtboardOfTheSameLayer()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            var shortcut = await CreateClickthroughAsync(admin, "Synced");
            var second = Png(30, 30, 9, 9, 9);

            // Both syncs name the layer-1 source layer, so the second sync revises the artboard
            // the first one created and returns the same id.
            var first = await SyncAsync(admin, shortcut, "Home", Png(10, 10, 1, 1, 1));
            var again = await SyncAsync(admin, shortcut, "Home v2", second);
            Assert.Equal(first, again);

            var content = (await ZalledorServer.GetJsonAsync(admin, $"expo/GetStaticContent/{shortcut}"))["data"];
            var artboard = content["artboards"][first];
            // The name comes from the latest manifest, and the revision counter reads 1.
            Assert.Equal(("Home v2", 1), (artboard.Value<string>("Name"), artboard.Value<int>("CurrRevision")));
            // The image link now serves the bytes of the second sync.
            Assert.Equal(second, await admin.GetByteArrayAsync(content["images"].Value<string>(first)));
        }

        [Fact]
        public async Task RequestsOutsideTheProjectAreRefused()
        {
            using var admin = await _Server.LoginAsAdminAsync();
            // No workspace or folder given: no parent to create the clickthrough in.
            var create = await ZalledorServer.PostAsync(admin, "expo/Create", new[] { ("Name", "Nowhere") });
            Assert.Equal("Parent folder is invalid.", create.Value<string>("message"));

            var mine = await CreateClickthroughAsync(admin, "Mine");
            var other = await CreateClickthroughAsync(admin, "Other");
            var foreign = (await AddArtboardsAsync(admin, other, ("x.png", Png(8, 8, 0, 0, 0))))[0];
            // The hotspot is posted under mine but placed on an artboard that belongs to other.
            var hotspot = await PostJsonAsync(admin, $"expo/AddHotspot/{mine}", new JObject
            {
                ["artboardId"] = foreign,
                ["setting"] = new JObject { ["Type"] = 6, ["Interaction"] = new JObject { ["Type"] = 0 } },
            });
            Assert.False(hotspot.Value<bool>("success"));
            // Read through its own project, the foreign artboard still has no actions, so the
            // refused post changed nothing.
            Assert.Empty((await ZalledorServer.GetJsonAsync(admin, $"expo/GetArtboard/{other}?artboardId={foreign}"))["artboard"]["ActionPool"]["Actions"]);

            // The clickthrough is for signed-in members: a visitor's AJAX request is sent to the login.
            using var anonymous = _Server.CreateClient();
            var visitor = await ZalledorServer.GetJsonAsync(anonymous, $"expo/GetStaticContent/{mine}");
            Assert.False(visitor.Value<bool>("success"));
            // The redirect carries the shortcut in lower case.
            Assert.Equal($"/prototype/login/{mine.ToLowerInvariant()}", visitor.Value<string>("redirecturl"));
        }

        internal static async Task<string> CreateClickthroughAsync(HttpClient client, string name)
        {
            // The default workspace's FilesystemId is the parent folder that the create needs.
            var fsId = (await ZalledorServer.DefaultWorkspaceAsync(client)).Value<string>("FilesystemId");
            var created = await ZalledorServer.ExpectSuccess(client, "expo/Create", new[] { ("Name", name), ("filesystemId", fsId) });
            // The new shortcut is read from data.Vars of the create response.
            return created["data"]["Vars"].Value<string>("shortcut");
        }

        /// <summary>Uploads image files as new artboards (as the web page does) and returns their ids in order.</summary>
        internal static async Task<string[]> AddArtboardsAsync(HttpClient client, string shortcut, params (string Name, byte[] Bytes)[] files)
        {
            using var form = new MultipartFormDataContent();
            foreach (var (name, bytes) in files)
            {
                // Every file is a separate part under the same fileData field name.
                form.Add(new ByteArrayContent(bytes), "fileData", name);
            }
            using var response = await client.PostAsync($"expo/AddArtboard/{shortcut}", form);
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            // The reply is used as the assert message, so a failure shows what the server said.
            Assert.True(json.Value<bool>("success"), json.ToString());
            return json["data"]["artboards"].Select(x => x.Value<string>("Id")).ToArray();
        }

        /// <summary>A sync from the design-app plugin: manifest.json naming one artboard (source layer "layer-1") and its image.</summary>
        private static async Task<string> SyncAsync(HttpClient client, string shortcut, string name, byte[] image)
        {
            // The artboard and its asset both name layer-1. The asset's FileName matches the name
            // of the image part below.
            var manifest = new JObject
            {
                ["Shortcut"] = shortcut,
                ["Artboards"] = new JArray(new JObject
                {
                    ["Id"] = "layer-1", ["Name"] = name, ["SubAssets"] = new JArray(),
                    ["Asset"] = new JObject { ["LayerId"] = "layer-1", ["FileName"] = "artboard.png", ["Scale"] = 2 },
                }),
            };
            using var form = new MultipartFormDataContent
            {
                { new ByteArrayContent(Encoding.UTF8.GetBytes(manifest.ToString())), "fileData", "manifest.json" },
                { new ByteArrayContent(image), "fileData", "artboard.png" },
            };
            using var response = await client.PostAsync($"expo/SketchSync/{shortcut}", form);
            var json = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.True(json.Value<bool>("success"), json.ToString());
            // Single is used because the manifest names exactly one artboard.
            return json["data"]["artboards"].Single().Value<string>("Id");
        }

        private static async Task<JObject> PostJsonAsync(HttpClient client, string path, JObject body)
        {
            // No status check is made here: callers read success from the body, and some of them
            // expect false.
            using var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(path, content);
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>A plain RGB PNG of one colour.</summary>
        internal static byte[] Png(int width, int height, byte r, byte g, byte b)
        {
            // Raw pixel data: each row is a filter byte followed by RGB triples, compressed in
            // zlib format as IDAT data requires.
            var raw = new MemoryStream();
            // leaveOpen keeps raw readable after z is disposed, and disposing z writes the end of
            // the compressed stream.
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                // A row is 1 + 3 × width bytes, so width 40 gives 121. Byte 0 stays 0, which is
                // the None filter.
                var row = new byte[1 + 3 * width];
                for (var x = 0; x < width; x++)
                {
                    (row[1 + 3 * x], row[2 + 3 * x], row[3 + 3 * x]) = (r, g, b);
                }
                // Every row is identical, so the one buffer is written height times.
                for (var y = 0; y < height; y++)
                {
                    z.Write(row);
                }
            }
            var png = new MemoryStream();
            // The fixed eight-byte PNG signature.
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            (header[8], header[9]) = (8, 2);
            Chunk(png, "IHDR", header);
            // IDAT follows IHDR, and IEND closes the file with no data.
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            // The CRC covers the type and the data, but the length field counts only the data.
            var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            var number = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
            png.Write(number);
            png.Write(typeAndData);
            // The length buffer is reused to write the CRC after the type and data.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typeAndData));
            png.Write(number);
        }

        private static uint Crc32(byte[] bytes)
        {
            // Bitwise CRC-32 as PNG chunks use it. It starts from all ones, shifts right one bit
            // at a time, XORs in the reflected polynomial when the dropped bit was 1, and inverts
            // the result at the end.
            var crc = 0xFFFFFFFFu;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
