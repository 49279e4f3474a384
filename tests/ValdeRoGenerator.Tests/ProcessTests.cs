/*
 * Runs PrototypeGenerator.Process on a small generated folder and reads the uploads back from file
 * storage under a temp root. Pages and stylesheets go to the content bucket with a ".processed"
 * suffix, and their relative image URLs are wrapped in [[__URL__…]] placeholders, or
 * [[__SVGURL__…]] for generated SVG images. Images go to the static bucket under lowercased keys.
 * Files under resources are not rewritten. With compression on, processed files and SVGs are
 * gzipped but the PNG is not. Each test builds its own folder, because an upload can delete it.
 */
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Generator;
using ValdeRo.Model.NH;
using Newtonsoft.Json;
using Xunit;

namespace ValdeRoGenerator.Tests
{
    /// <summary>
    /// Uploading a generated prototype folder (PrototypeGenerator.Process), as the program does after
    /// generating, into the on-premises file storage.
    /// </summary>
    [Collection("AxConfig")]
    public class ProcessTests
    {
        /// <summary>
        /// Every uploaded key is this prefix, then '/', then the file's path relative to the output
        /// folder.
        /// </summary>
        private const string PREFIX = "ab/cd/ef/proto/proto";

        /// <summary>
        /// Each call makes a unique temp root. It points RootStoragePath at the root's storage
        /// folder and installs FileStorage, so uploads land on disk there, and then writes the
        /// output tree.
        /// </summary>
        private static string GeneratedFolder()
        {
            var root = Directory.CreateTempSubdirectory("valdero-gen-").FullName;
            TestConfig.Init(("RootStoragePath", Directory.CreateDirectory(Path.Combine(root, "storage")).FullName));
            AxStorage.Init(new FileStorage());

            var output = Path.Combine(root, "output");
            Directory.CreateDirectory(Path.Combine(output, "images"));
            Directory.CreateDirectory(Path.Combine(output, "styles"));
            Directory.CreateDirectory(Path.Combine(output, "resources", "css"));
            // Only the second image has the generatedImage class, and that class is what selects
            // the SVGURL placeholder.
            File.WriteAllText(Path.Combine(output, "Home.html"),
                "<img src=\"images/logo.png\"><img src=\"images/chart.svg\" class=\"generatedImage\">");
            File.WriteAllText(Path.Combine(output, "styles", "page.css"), "div{background:url(images/bg.png)}");
            // This file holds the same url as page.css, but because it sits under resources it is
            // stored without rewriting.
            File.WriteAllText(Path.Combine(output, "resources", "css", "Site.css"), "body{background:url(images/bg.png)}");
            // The mixed-case name Logo.PNG shows the lowercasing of static keys. Home.html keeps
            // its capital H in its content key.
            File.WriteAllBytes(Path.Combine(output, "images", "Logo.PNG"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(output, "images", "chart.svg"), "<svg/>");
            return output;
        }

        [Fact]
        public async Task PagesAreRewrittenAndStaticFilesStoredAsTheyAre()
        {
            var output = GeneratedFolder();
            // The manifest, at revision 12, is saved into the output folder, so Process uploads it
            // with the other files as generate.mf.processed.
            new GenerationManifest { PageNameToProtoId = { ["home"] = System.Guid.NewGuid() } }.SaveManifest(output, null, 12);

            // Compression is off, and the last argument asks for the folder to be deleted after
            // upload.
            await PrototypeGenerator.Process(output, PREFIX, false, false, true);

            Assert.Equal("<img src=\"[[__URL__images/logo.png]]\"><img src=\"[[__SVGURL__images/chart.svg]]\" class=\"generatedImage\">",
                await AxStorage.DownloadFileToStringAsync("content", PREFIX + "/Home.html.processed"));
            Assert.Equal("div{background:url([[__URL__images/bg.png]])}",
                await AxStorage.DownloadFileToStringAsync("content", PREFIX + "/styles/page.css.processed"));
            // Static files go to the static bucket under lowercase keys; on premises the files under
            // "resources" stay in the content bucket as they are.
            Assert.Equal(new byte[] { 1, 2, 3 }, (await AxStorage.DownloadFileToStreamAsync("static", PREFIX + "/images/logo.png")).Stream.ToArray());
            Assert.Equal("<svg/>", await AxStorage.DownloadFileToStringAsync("static", PREFIX + "/images/chart.svg"));
            Assert.Equal("body{background:url(images/bg.png)}", await AxStorage.DownloadFileToStringAsync("content", PREFIX + "/resources/css/site.css"));
            // The manifest lands where the next generation looks for the last one.
            var manifest = JsonConvert.DeserializeObject<GenerationManifest>(await AxStorage.DownloadFileToStringAsync("content", PREFIX + "/generate.mf.processed"));
            // The revision and the single page entry come back unchanged from the stored JSON.
            Assert.Equal(12, manifest.Revision);
            Assert.Single(manifest.PageNameToProtoId);
            // deleteAfterUpload empties the folder.
            Assert.Empty(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public async Task CompressionGzipsProcessedFilesAndSvgs()
        {
            var output = GeneratedFolder();

            // Deletion is not requested here, so the local files remain afterwards.
            await PrototypeGenerator.Process(output, PREFIX, true, false);

            // The SVG is stored gzipped in the static bucket, while the PNG below is stored as raw
            // bytes.
            Assert.Equal("<svg/>", await Gunzip("static", PREFIX + "/images/chart.svg"));
            Assert.Equal("div{background:url([[__URL__images/bg.png]])}", await Gunzip("content", PREFIX + "/styles/page.css.processed"));
            Assert.Equal(new byte[] { 1, 2, 3 }, (await AxStorage.DownloadFileToStreamAsync("static", PREFIX + "/images/logo.png")).Stream.ToArray());
            Assert.True(File.Exists(Path.Combine(output, "Home.html")));
        }

        /// <summary>
        /// The downloaded stream is wrapped in a GZipStream, and disposing the reader disposes
        /// both.
        /// </summary>
        private static async Task<string> Gunzip(string bucket, string key)
        {
            var (stream, _) = await AxStorage.DownloadFileToStreamAsync(bucket, key);
            using var reader = new StreamReader(new GZipStream(stream, CompressionMode.Decompress));
            return reader.ReadToEnd();
        }
    }
}
