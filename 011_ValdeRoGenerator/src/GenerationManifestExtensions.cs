/*
 * Saves a generation manifest as JSON in a local prototype directory, and reads back the processed
 * manifest of the last complete shortcut mapping for a key. Reading looks up the mapping in a
 * short-lived database session, then downloads the manifest from the content bucket, either as
 * plain text or as a gzip stream it decompresses, depending on the prototype's resource directory
 * version.
 */
using System.IO;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Config.Utils.Compression;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using Newtonsoft.Json;
using NHibernate;
namespace ValdeRo.Generator;

public static class GenerationManifestExtensions
{
    public static void SaveManifest(this GenerationManifest manifest, string protoDir, Prototype prototype, int revision)
    {
        // The revision is set on the passed manifest object itself, so the caller's object changes
        // as well as the file.
        manifest.Revision = revision;
        var manifestJson = JsonConvert.SerializeObject(manifest);
        File.WriteAllText(Path.Combine(protoDir, "generate.mf"), manifestJson);
    }

    public static async Task<GenerationManifest?> GetLastManifestAsync(ShortcutKey shortcutKey)
    {
        ShortcutMapping? scMapping;
        using (var session = Db.CreateSession())
            scMapping = ShortcutMapping.GetLastCompleteExcludingTargetPrototype(shortcutKey, session);
        // No complete mapping gives null rather than an exception.
        if (scMapping is null)
            return null;
        string manifestSrc;
        string manifestKey = $"{scMapping.Prototype.S3ResourcePrefix}/generate.mf.processed";
        if (!CompressionUtils.UseCompression(scMapping.Prototype.ResourceDirVersion))
        {
            // Only this uncompressed path goes through RetryFunc; the compressed download below is
            // tried once.
            manifestSrc = await ValdeRo.Utility.Utility.RetryFunc(() => AxStorage.DownloadFileToStringAsync(AxConfig.Current.S3ContentBucket,
                manifestKey), 5, 500);
        }
        else
        {
            (MemoryStream mfStream, string etag) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3ContentBucket,
                manifestKey, false);
                
            var mfDecompressedStream = new MemoryStream();
            new GzipCompression().Decompress(mfStream, mfDecompressedStream, false);
            using var reader =
                new StreamReader(mfDecompressedStream);
            manifestSrc = reader.ReadToEnd();
            mfStream.Dispose();
        }

        return JsonConvert.DeserializeObject<GenerationManifest>(manifestSrc);
    }

}
