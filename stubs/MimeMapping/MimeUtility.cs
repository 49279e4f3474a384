// Stands in for the MimeMapping package (MimeUtility.GetMimeMapping), which is not served here.
// It maps a file name or path to a MIME type by its extension, from a table of common types.
using System;
using System.Collections.Generic;
using System.IO;

namespace MimeMapping
{
    public static class MimeUtility
    {
        public const string UnknownMimeType = "application/octet-stream";

        /// <summary>
        /// The table holds only a few dozen common extensions, and any other, epub for one, gives
        /// application/octet-stream here, where the MimeMapping package, with its far larger table,
        /// would name a type.
        /// </summary>
        private static readonly Dictionary<string, string> _Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["html"] = "text/html", ["htm"] = "text/html", ["css"] = "text/css", ["js"] = "text/javascript",
            ["mjs"] = "text/javascript", ["json"] = "application/json", ["map"] = "application/json",
            ["xml"] = "application/xml", ["txt"] = "text/plain", ["csv"] = "text/csv", ["md"] = "text/markdown",
            ["png"] = "image/png", ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg", ["gif"] = "image/gif",
            ["bmp"] = "image/bmp", ["webp"] = "image/webp", ["svg"] = "image/svg+xml", ["ico"] = "image/x-icon",
            ["tif"] = "image/tiff", ["tiff"] = "image/tiff", ["avif"] = "image/avif",
            ["woff"] = "font/woff", ["woff2"] = "font/woff2", ["ttf"] = "font/ttf", ["otf"] = "font/otf",
            ["eot"] = "application/vnd.ms-fontobject",
            ["mp3"] = "audio/mpeg", ["wav"] = "audio/wav", ["ogg"] = "audio/ogg", ["mp4"] = "video/mp4",
            ["webm"] = "video/webm", ["mov"] = "video/quicktime",
            ["pdf"] = "application/pdf", ["zip"] = "application/zip", ["gz"] = "application/gzip",
            ["tgz"] = "application/gzip", ["tar"] = "application/x-tar", ["rtf"] = "application/rtf",
            ["doc"] = "application/msword", ["xls"] = "application/vnd.ms-excel", ["ppt"] = "application/vnd.ms-powerpoint",
            ["docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ["xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ["pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            ["wasm"] = "application/wasm", ["exe"] = "application/octet-stream", ["bin"] = "application/octet-stream",
        };

        /// <summary>
        /// Takes a file name, path or bare extension; an unknown or missing extension gives
        /// application/octet-stream.
        /// </summary>
        public static string GetMimeMapping(string file)
        {
            if (file == null)
            {
                throw new ArgumentNullException(nameof(file));
            }

            var extension = Path.GetExtension(file);
            extension = string.IsNullOrEmpty(extension) ? file : extension.Substring(1);
            return _Types.TryGetValue(extension, out var type) ? type : UnknownMimeType;
        }
    }
}
