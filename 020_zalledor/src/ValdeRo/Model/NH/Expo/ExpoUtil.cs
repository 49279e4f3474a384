/*
 * Creates expo projects, uploads asset files and artboard asset manifests to the content bucket,
 * and checks artboard uploads. Generating a project chooses a mobile or web platform from the
 * device's platform type and persists it before returning it. Asset upload buffers the file in a
 * temp file, measures images, writes a PNG thumbnail for the artboard's own image when either side
 * exceeds 512 pixels, then uploads the original. Artboard verification accepts JSON, screens SVG
 * markup for scripts and event attributes, requires a detectable image format otherwise, and
 * rewinds the stream afterwards.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH.Expo.Typings;
using ValdeRo.Shared.Models.Expo;
using ValdeRo.Utils;
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace ValdeRo.Model.NH.Expo;

public static class ExpoUtil {
    /// <summary>
    /// Read once when the type initialises; every upload in this class targets this bucket.
    /// </summary>
    public static readonly string S3_BUCKET = AxConfig.Current.S3ContentBucket;

    public static async Task<ExpoProject> GenerateExpoProjectAsync(IDbDapper db, ShortcutKey shortcutKey,
        string name, DeviceType device, Orientation ori, Dimensions dim) {
        var newGuid = Guid.NewGuid();
        // Only MobileApple and Mobile get a MobilePlatform; every other platform type gets a
        // WebPlatform.
        var projectIsMobile = device.GetPlatformType()
            is PlatformType.MobileApple
            or PlatformType.Mobile;

        var project = projectIsMobile
            ? new ExpoProject(newGuid, shortcutKey.Id, name, new MobilePlatform(device, dim, ori))
            : new ExpoProject(
                newGuid,
                shortcutKey.Id,
                name,
                new WebPlatform(device, dim, ori));

        await project.Create(db);
        return project;
    }

    public static async Task UpdateExpoProjectAsync(IDbDapper db, ExpoProject project) {
        await project.Update(db);
    }

    public static async Task<Asset> UploadAssetAsync(IDbDapper db, Guid projectId, ExpoArtboard artboard,
        IFormFile fileData, Guid assetId,
        string layerId, double scale = 0) {
        // The asset and its thumbnail share the folder of the artboard's current revision and are
        // keyed by assetId; the thumbnail is always .png, whatever the upload's extension.
        var projectPath = new ExpoProjectPaths(projectId);
        var ext = Path.GetExtension(fileData.FileName);
        var assetPath =
            $"{projectPath.S3AssetFolderPath(artboard.Id, artboard.CurrentRevisionNumber)}asset_{assetId}{ext}";
        var thumbnailPath =
            $"{projectPath.S3AssetFolderPath(artboard.Id, artboard.CurrentRevisionNumber)}asset_{assetId}_thumb.png";
        var thumbnailAvailable = false;
        var imgHeight = 0;
        var imgWidth = 0;

        // The temp file gives a seekable copy, so the upload can be decoded as an image and then
        // read again for storage; the finally block deletes it even when decoding or uploading
        // throws.
        var tempFileName = Path.GetTempFileName();
        try {
            await using (var stream = fileData.OpenReadStream())
            await using (var streamcopy = File.Create(tempFileName)) {
                await stream.CopyToAsync(streamcopy);

                // Flushing and rewinding is needed because CopyToAsync leaves the position at the
                // end, where image loading would find no data.
                await streamcopy.FlushAsync();
                streamcopy.Seek(0, SeekOrigin.Begin);
                if (IsImage(ext)) {
                    // An asset whose id equals the artboard id is the artboard's own image and is
                    // the only one that gets a thumbnail; other images are just measured.
                    if (assetId != artboard.Id) {
                        using var img = await Image.LoadAsync(streamcopy);
                        imgWidth = img.Width;
                        imgHeight = img.Height;
                    } else {
                        using var img = await Image.LoadAsync(streamcopy);
                        imgWidth = img.Width;
                        imgHeight = img.Height;

                        if (imgWidth > 512f || imgHeight > 512f) {
                            // Example: a 2048x1024 image gives 512/2048 = 0.25, so the thumbnail
                            // is 512x256.
                            var scaleFactor =
                                512d / Math.Max(imgWidth, imgHeight);
                            if (scaleFactor < 1) {
                                var tHeight = (int)Math.Round(scaleFactor * imgHeight, 0);
                                var tWidth = (int)Math.Round(scaleFactor * imgWidth, 0);
                                img.Mutate(x => x.Resize(tWidth, tHeight));
                                await using var memStream = new MemoryStream();
                                // Saved as an 8-bit PNG with the Wu quantizer, then rewound so the
                                // upload starts at the first byte.
                                await img.SaveAsPngAsync(memStream,
                                    new PngEncoder {
                                        BitDepth = PngBitDepth.Bit8, Quantizer = KnownQuantizers.Wu
                                    });
                                memStream.Seek(0, SeekOrigin.Begin);
                                await AxStorage.UploadStreamToFileAsync(memStream, S3_BUCKET, thumbnailPath,
                                    true);
                            } else {
                                streamcopy.Seek(0, SeekOrigin.Begin);
                                await AxStorage.UploadStreamToFileAsync(streamcopy, S3_BUCKET, thumbnailPath,
                                    true);
                            }

                            thumbnailAvailable = true;
                        }
                    }
                }

                // Image loading moved the position, so rewind before uploading the original.
                streamcopy.Seek(0, SeekOrigin.Begin);
                await AxStorage.UploadStreamToFileAsync(streamcopy, S3_BUCKET, assetPath, true);
            }
        } finally {
            File.Delete(tempFileName);
        }

        // Non-image files keep the 0x0 dimensions and no thumbnail.
        var asset = new Asset(assetId, fileData.FileName, assetPath, ext, new Dimensions(imgWidth, imgHeight),
            layerId, thumbnailAvailable, scale);

        return asset;
    }


    public static bool IsImage(string extension) {
        // The extension carries its leading dot; the check ignores case, and an empty extension
        // returns false.
        return extension.ToLowerInvariant() is ".png" or ".jpg" or ".jpeg" or ".gif";
    }

    public static async Task<bool> VerifyArtboardFile(IFormFile file) {
        await using var stream = file.OpenReadStream();
        var extension = Path.GetExtension(file.FileName);

        return await VerifyArtboardFile(stream, extension);
    }

    public static async Task<bool> VerifyArtboardFile(Stream stream, string extension) {
        // JSON is accepted without reading the stream.
        if (string.Equals(extension, ".json", StringComparison.OrdinalIgnoreCase)) return true;

        try {
            if (string.Equals(extension, ".svg", StringComparison.OrdinalIgnoreCase)) {
                var svgDoc = XDocument.Load(stream);
                var content = svgDoc.ToString();

                // Throws on characters invalid in XML, which the catch turns into false.
                XmlConvert.VerifyXmlChars(content);

                // Rejects a script tag or any attribute beginning with "on" inside a tag, such as
                // onload=.
                return !Regex.IsMatch(content, @"<script[\s>]|<[^<>]*\son\w+\s*=", RegexOptions.IgnoreCase);
            }

            // Any other extension passes only when ImageSharp recognises an image format in the
            // bytes.
            return await Image.DetectFormatAsync(stream) != null;
        }
        catch {
            return false;
        }
        finally {
            // Rewinding lets the caller read the stream again; it requires a seekable stream.
            stream.Position = 0;
        }
    }

    public static async Task UploadAssetManifest(Guid projectId, Guid artboardId, int rev, ArtboardAssetManifest manifest) {
        var projectPath = new ExpoProjectPaths(projectId);
        // The manifest JSON is stored per artboard and revision number.
        await AxStorage.UploadStringToFileAsync(manifest.ToJson(), S3_BUCKET,
            projectPath.S3AssetManifestPath(artboardId, rev));
    }
}
