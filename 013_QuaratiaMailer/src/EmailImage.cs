/*
 * Holds one image as Base64 text, with a name and a MIME type that defaults to image/png.
 */
namespace Quaratia.Mailer
{
    public class EmailImage
    {
        public const string DefaultContentType = "image/png";
        public string Content { get; set; } // Base64 content string
        public string Name { get; set; }
        public string Type { get; set; } = DefaultContentType;
    }
}
