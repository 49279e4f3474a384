using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Quaratia.Mailer;
using Quaratia.Mailer.Templates;
using ValdeRo.Utility;
using MimeMapping;

namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// Base for all email models: subject, preview text, header, sender data and images embedded by
    /// content id.
    /// </summary>
    public abstract class EmailModel : IEmailModel
    {
        /// <summary>
        /// Palette for default avatars; the hash in GetDefaultAvatarBackgroundColor picks one
        /// entry, so reordering or resizing it changes every derived colour.
        /// </summary>
        private static string[] _DEFAULT_AVATAR_COLORS = { "#e72525", "#7eb919", "#8d29c9", "#37465e", "#e48810", "#2c70f6", "#f70077" };

        public const string AVATAR_IMG_TYPE = "avatar_img";

        /// <summary>
        /// Images that can be referenced in the HTML template with "cid" syntax.
        /// </summary>
        public Dictionary<string,List<string>> ImageIdsByType { get; set; } = new();

        /// <summary>
        /// Email Subject is usually etched into stone and can only be set/changed here
        /// </summary>
        /// <returns></returns>
        public abstract string GetEmailSubject();
        /// <summary>
        /// Opaque, grey text, that is shown to a user after the subject line
        /// sample: "Make title text stonger than icon..."
        /// </summary>
        /// <returns></returns>
        public abstract string GetEmailDescription();
        /// <summary>
        /// The text in the header of the email.
        /// For notifications:
        ///  - if a notification is a new comment/reply: "New comment" / "New reply"
        ///  - if a notification is a user assigned to a project: "New assignment"
        ///  - if a notification is a status change: "Status change"
        ///  - otherwise will most likely be "Project update".
        /// While email body can be configured to suit specific needs, header text is not configurable.
        /// </summary>
        /// <returns></returns>
        public abstract string GetEmailContentHeader();

        /// <summary>
        /// OBSOLETE. Use instead GetEmailSubject()
        /// </summary>
        public string EmailSubject { get; set; } = null!;
        /// <summary>
        /// OBSOLETE. Use instead GetEmailDescription()
        /// </summary>
        public string EmailDescription { get; set; } = null!;
        /// <summary>
        /// OBSOLETE. Use instead GetEmailContentHeader()
        /// </summary>
        public string EmailContentHeader { get; set; } = null!;
        public EmailContext Context { get; set; } = null!;
        public string SenderName { get; set; }
        public string SenderEmail { get; set; }
        /// <summary>
        /// Null when no sender avatar was fetched; SingleOrDefault throws if more than one image
        /// was stored under the avatar type.
        /// </summary>
        public string SenderAvatar => ImageIdsByType.TryGetValue(AVATAR_IMG_TYPE, out var images) ? images.SingleOrDefault() : null;
        public EmailOptions? ExtraEmailOptions { get; set; }

        public string HostUrl
        {
            get
            {
                // Returns empty before SetContext is called, so GenImageUrl and the links built
                // from HostUrl still produce a string.
                if (Context == null!)
                    return string.Empty;
                return Context.HostUrl;
            }
        }

        public string CdnUrl
        {
            get
            {
                if (Context == null!)
                    return string.Empty;
                return Context.CdnUrl;
            }
        }

        public string RecipientEmail { get; set; }
        public Guid RecipientUserId { get; set; }

        public bool RecipientIsVisitor { get; set; }

        /// <summary>
        /// Can this email support Unsubscribe from all projects
        /// </summary>
        public virtual bool AllowUnsubscribeAll => false;

        public string GetUnsubscribeAllUrl(IServiceProvider serviceProvider)
        {
            // Only subclasses that override AllowUnsubscribeAll get a link; a null provider also
            // yields an empty string.
            if (AllowUnsubscribeAll && serviceProvider != null)
                return LinkUtility.GetUnsubscribeAllProjectsLink(this, serviceProvider);

            return string.Empty;
        }

        public string SenderDisplayName => RenderingHelpers.GetNameOrTrimmedEmail(SenderName, SenderEmail);

        public virtual void SetContext(EmailContext context)
        {
            Context = context;
        }

        /// <summary>
        /// Clears only the obsolete subject and description fields; EmailContentHeader keeps its
        /// value.
        /// </summary>
        public virtual void Cleanup()
        {
            EmailSubject = string.Empty;
            EmailDescription = string.Empty;
        }

        public string GenImageUrl(string imagePath)
        {
            return LinkUtility.CombineUrl(LinkUtility.CombineUrl(CdnUrl, "/email-content/images/"), imagePath);
        }

        /// <summary>
        /// Downloads the image and embeds it as a base64 attachment. Any failure, including a
        /// malformed URL, is logged and swallowed, so the email goes out without that image.
        /// </summary>
        public async Task SetAvatarImage(string? avatarImageUrl, string imageType)
        {
            if (string.IsNullOrEmpty(avatarImageUrl))
                return;

            try
            {
                using var httpClient = new HttpClient();
                // Up to 3 attempts with a 500 delay between them.
                var byteData = await Utility.RetryFunc(() => httpClient.GetByteArrayAsync(avatarImageUrl), 3, 500);
                var uri = new Uri(avatarImageUrl);
                // The MIME type is guessed from the URL path extension; when no type is found it
                // falls back to image/png.
                var contentType = MimeUtility.GetMimeMapping(uri.AbsolutePath);
                var image = new EmailImage()
                {
                    Content = Convert.ToBase64String(byteData),
                    Type = !string.IsNullOrEmpty(contentType) ? contentType : "image/png",
                    Name = $"attachment_{Guid.NewGuid()}"
                };

                AddImageToEmail(imageType, image);
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public async Task SetSenderAvatar(string? avatarImageUrl)
        {
            await SetAvatarImage(avatarImageUrl, AVATAR_IMG_TYPE);
        }

        /// <summary>
        /// Each image is added to the attachments and its "cid:" id is listed under its type;
        /// several images may share one type.
        /// </summary>
        protected void AddImageToEmail(string imageDataType, EmailImage image)
        {
            ExtraEmailOptions ??= new EmailOptions();
            ExtraEmailOptions.Images ??= new List<EmailImage>();
            ExtraEmailOptions.Images.Add(image);

            // The cid matches the attachment Name, which is unique per call because it holds a new
            // Guid.
            var imgId = $"cid:{image.Name}";
            if (ImageIdsByType.ContainsKey(imageDataType))
            {
                ImageIdsByType[imageDataType].Add(imgId);
            }
            else
            {
                ImageIdsByType.Add(imageDataType, new List<string> { imgId });
            }
        }

        public string GetSenderDefaultAvatarBackgroundColor()
        {
            return GetDefaultAvatarBackgroundColor(SenderDisplayName);
        }

        public string GetDefaultAvatarBackgroundColor(string name)
        {
            var backgroundColor = "#2c70f6";
            // An empty name keeps the fixed blue; the same name always maps to the same colour.
            if (name.Length > 0)
            {
                // Copied from colorHash.js in webcore
                int hash = 0;
                for (var i = 0; i < name.Length; i++)
                {
                    var character = name[i];
                    // hash*31 + char with int overflow wrapping. Example: "A" gives 65, and 65 % 7
                    // = 2, which picks "#8d29c9".
                    hash = (hash << 5) - hash + character;
                    hash = hash & hash;
                }
                // The remainder can be negative for a negative hash, so Abs keeps the index within
                // 0..6.
                backgroundColor = _DEFAULT_AVATAR_COLORS[Math.Abs(hash % _DEFAULT_AVATAR_COLORS.Length)];
            }

            return backgroundColor;
        }
    }
}
