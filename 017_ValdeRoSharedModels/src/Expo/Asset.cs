/*
 * Describes uploaded artboard assets and the manifest that groups one artboard asset with its sub
 * assets. An asset's stored file names derive from its id, and its FileType comes from the
 * original name and the extension.
 */
using System;
using System.Collections.Generic;
using ValdeRo.Model.NH.Expo.Typings;

namespace ValdeRo.Shared.Models.Expo
{
    public class AssetInfo
    {
        public Guid AssetId { get; set; }
        public bool IsModified { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class ArtboardAssetManifest
    {
        public Asset ArtboardAsset { get; set; }
        /// <summary>
        /// Defaults to an empty array, so a manifest built without sub assets enumerates as empty
        /// instead of null.
        /// </summary>
        public IEnumerable<Asset> SubAssets { get; set; } = new Asset[] { };
    }

    public class Asset : IdObject
    {
        public string OriginalFileName { get; set; }
        public string FileName { get; set; }
        public string ThumbFileName { get; set; }
        public string FilePath { get; set; }
        public FileType Type { get; set; }
        public Dimensions Dimensions { get; set; }
        public string LayerId { get; set; }
        public double Scale { get; set; }

        /// <summary>
        /// Generates a fresh random Id and stamps CreatedOn in UTC; Type defaults to Gif.
        /// </summary>
        public Asset()
        {
            Id = Guid.NewGuid();
            OriginalFileName = FileName;
            FileName = null;
            ThumbFileName = null;
            FilePath = null;
            Type = FileType.Gif;
            Dimensions = new Dimensions();
            ModifiedOn = null;
            DeletedOn = null;
            CreatedOn = DateTime.UtcNow;
            Scale = 0.0;
        }

        /// <summary>
        /// ext should include the dot because that's what is returned by Path.GetExtension()
        /// </summary>
        public Asset(Guid id, string originalFileName, string filePath, string ext, Dimensions dim, string layerId, bool isThumbnailAvailable = true, double scale = 0.0)
        {
            Id = id;
            OriginalFileName = originalFileName;
            // For example, with ext ".png" the file is asset_{id}.png and the thumbnail is
            // asset_{id}_thumb.png. The thumbnail is always named .png, and its name is null when
            // isThumbnailAvailable is false.
            FileName = $"asset_{id}{ext}";
            ThumbFileName = isThumbnailAvailable ? $"asset_{id}_thumb.png" : null;
            FilePath = filePath;
            Type = GetFileType(originalFileName, ext);
            LayerId = layerId;
            Dimensions = dim;
            ModifiedOn = null;
            DeletedOn = null;
            CreatedOn = DateTime.UtcNow;
            Scale = scale;
        }
        
        public static FileType GetFileTypeFromExt(string ext)
        {
            // Matching is exact and case-sensitive, so ".PNG" or ".jpeg" fall to the default, Png.
            switch(ext)
            {
                case ".png": return FileType.Png;
                case ".gif": return FileType.Gif;
                case ".jpg": return FileType.Jpg;
                default: return FileType.Png;
            }
        }

        /// <summary>
        /// The ".mivitor.json" suffix is checked, ignoring case, before the extension, because its
        /// extension alone would read as ".json".
        /// </summary>
        public static FileType GetFileType(string fileName, string ext)
        {
	        // For example, report.Mivitor.json gives Mivitor whatever ext says; other names fall
	        // back to the extension.
	        if (fileName.EndsWith(".mivitor.json", StringComparison.OrdinalIgnoreCase))
		        return FileType.Mivitor;
	        return GetFileTypeFromExt(ext);
        }
    }
}
