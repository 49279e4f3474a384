using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Storage layout of generated prototypes that the generator writes and the web server reads: a
    /// page's bundle sits under "&lt;prototype resource prefix&gt;/&lt;page id&gt;" as bundle.bdat (the
    /// files' bytes, one after another) and bundleinfo.binf (the JSON folder index of those bytes).
    /// </summary>
    public static class GenFunctions
    {
        /// <summary>
        /// Files stored as they are (lowercase, with the dot); other files have their URLs rewritten
        /// and are stored as "&lt;name&gt;.processed".
        /// </summary>
        public static readonly HashSet<string> STATIC_EXTENSIONS = new HashSet<string>
        {
            ".jpg", ".jpeg", ".bmp", ".png", ".gif", ".svg", ".ico", ".art", ".xbm", ".icns",
            ".ttf", ".otf", ".woff", ".woff2", ".eot"
        };

        public static bool UseBundleGen(Prototype prototype) => prototype.GenType != Prototype.GenerationType.Legacy;

        public static string GetS3BasePath(Prototype prototype, Guid pageId) => GetS3BasePath(prototype.S3ResourcePrefix, pageId);

        public static string GetS3BasePath(string protoResourcePrefix, Guid pageId) => $"{protoResourcePrefix}/{pageId:N}";

        public static string GetSinglePageBundleInfoPath(string protoResourcePrefix, Guid pageId) => GetS3BasePath(protoResourcePrefix, pageId) + "/bundleinfo.binf";

        public static string GetSinglePageBundleDataPath(string protoResourcePrefix, Guid pageId) => GetS3BasePath(protoResourcePrefix, pageId) + "/bundle.bdat";

        /// <summary>
        /// The page id of a bundle key: the folder that holds bundle.bdat or bundleinfo.binf.
        /// </summary>
        public static Guid GetSinglePageIdFromPath(string path)
        {
            var parts = path.Split('/');
            return Guid.Parse(parts[parts.Length - 2]);
        }

        public static SinglePageFolderItem GetFiles(string bundleInfo) => JsonConvert.DeserializeObject<SinglePageFolderItem>(bundleInfo);

        /// <summary>
        /// Adds every file of the folder and its subfolders as (path, (position, length)); paths are
        /// joined with "/" below the given path.
        /// </summary>
        public static void GetFilePositions(SinglePageFolderItem folder, string path, List<(string, (long, long))> filePositions)
        {
            var folderPath = JoinPath(path, folder.Name);
            foreach (var file in folder.FileItems ?? Enumerable.Empty<SinglePageFileItem>())
            {
                filePositions.Add((JoinPath(folderPath, file.Name), (file.Position, file.Length)));
            }
            foreach (var subFolder in folder.FolderItems ?? Enumerable.Empty<SinglePageFolderItem>())
            {
                GetFilePositions(subFolder, folderPath, filePositions);
            }
        }

        private static string JoinPath(string path, string name)
        {
            if (string.IsNullOrEmpty(name))
                return path;
            return string.IsNullOrEmpty(path) ? name : path + "/" + name;
        }
    }
}
