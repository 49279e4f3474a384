/*
 * Extracts an optional publish note from a request object or a posted form and returns it as a
 * serialized rich-text description. Both extension methods apply the same rules and differ only in
 * where they read the two fields. Each returns null when no non-empty note is found.
 */
using Quaratia.Cloud.Shared.Utils;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace zalledor.Utils
{
    /// <summary>
    /// A rich-text/html-description sent by a publising client.
    /// </summary>
    public class PublishNoteModel
    {
        /// <summary>
        /// True only when the description came from parsed rich text; a plain note is also
        /// serialized as rich text but leaves this false.
        /// </summary>
        public bool IsRichText { get; set; }
        /// <summary>
        /// The rich-text or html description sent by a publishing client.
        /// </summary>
        public string Description { get; set; } = string.Empty;
    }

    public static class PublishNoteExtensions
    {
        /// <summary>
        /// Parsed rich text takes precedence: once it parses, the plain note is not consulted even
        /// if the rich text is empty after trimming, and in that case null is returned.
        /// </summary>
        public static PublishNoteModel? GetPublishNoteModel(this IWithPublishNote request)
        {
            string description = string.Empty;
            bool isRichText = false;

            if (RichTextExtensions.TryParse(request.PublishNoteRichText, out RichText? richText))
            {
                // Trimmed in place; Stringify then shows whether any text remains, and only then
                // is the trimmed rich text serialized.
                richText.Trim();
                var str = RichTextExtensions.Stringify(richText);
                if (!string.IsNullOrEmpty(str))
                {
                    description = RichTextExtensions.Serialize(richText);
                    isRichText = true;
                }
            }
            else if (!string.IsNullOrEmpty(request.PublishNote))
            {
                var trimmed = request.PublishNote.Trim();
                if (trimmed.Length != 0)
                {
                    // Plain text is trimmed and wrapped in a RichText so that both paths store the
                    // same serialized form.
                    description = new RichText(trimmed).Serialize();
                }
            }

            return !string.IsNullOrEmpty(description)
                ? new PublishNoteModel()
                {
                    Description = description,
                    IsRichText = isRichText,
                }
            : null;
        }

        /// <summary>
        /// Follows the same rules as the request overload, reading the 'PublishNoteRichText' and
        /// 'PublishNote' form fields; a rich-text field that is missing or fails to parse falls
        /// back to the plain field.
        /// </summary>
        public static PublishNoteModel? GetPublishNoteModel(this IFormCollection form)
        {
            string description = string.Empty;
            bool isRichText = false;

            if (form.TryGetValue("PublishNoteRichText", out StringValues jsonStr)
                && RichTextExtensions.TryParse(jsonStr, out RichText richText))
            {
                richText.Trim();
                var str = RichTextExtensions.Stringify(richText);
                if (!string.IsNullOrEmpty(str))
                {
                    description = RichTextExtensions.Serialize(richText);
                    isRichText = true;
                }
            }
            else if (form.TryGetValue("PublishNote", out StringValues str))
            {
                var trimmed = str.ToString().Trim();
                if (trimmed.Length != 0)
                {
                    description = new RichText(trimmed).Serialize();
                }
            }

            return !string.IsNullOrEmpty(description)
                ? new PublishNoteModel()
                {
                    Description = description,
                    IsRichText = isRichText,
                }
            : null;
        }
    }
}
