using System;

namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Icon and banner of a shortcut or template, stored as JSON. The icon fields and the banner
    /// fields are set, replaced and cleared as two separate groups.
    /// </summary>
    public class IconData
    {
        public IconType? Type { get; set; }
        public string IconId { get; set; }
        public string IconColor { get; set; }
        public string BgColor { get; set; }
        public string Native { get; set; }
        public string ContentType { get; set; }
        public string ImageHash { get; set; }

        public BannerType? BannerType { get; set; }
        public string BannerColor { get; set; }
        public string BannerContentType { get; set; }
        public string BannerImageHash { get; set; }

        public bool HasUploadedIcon => Type == IconType.UploadedImage && !string.IsNullOrEmpty(ImageHash);

        public bool HasUploadedBanner => BannerType == NH.BannerType.UploadedImage && !string.IsNullOrEmpty(BannerImageHash);

        public bool IsEmpty => !Type.HasValue && !BannerType.HasValue
            && string.IsNullOrEmpty(IconId) && string.IsNullOrEmpty(IconColor) && string.IsNullOrEmpty(BgColor)
            && string.IsNullOrEmpty(Native) && string.IsNullOrEmpty(ContentType) && string.IsNullOrEmpty(ImageHash)
            && string.IsNullOrEmpty(BannerColor) && string.IsNullOrEmpty(BannerContentType) && string.IsNullOrEmpty(BannerImageHash);

        /// <summary>
        /// Takes over the icon group when the other data has an icon type, and the banner group
        /// when it has a banner type; a group the other data leaves unset stays as it is.
        /// </summary>
        public void Update(IconData other)
        {
            if (other.Type.HasValue)
            {
                Type = other.Type;
                IconId = other.IconId;
                IconColor = other.IconColor;
                BgColor = other.BgColor;
                Native = other.Native;
                ContentType = other.ContentType;
                ImageHash = other.ImageHash;
            }

            if (other.BannerType.HasValue)
            {
                BannerType = other.BannerType;
                BannerColor = other.BannerColor;
                BannerContentType = other.BannerContentType;
                BannerImageHash = other.BannerImageHash;
            }
        }

        public void DeleteIcon()
        {
            Type = null;
            IconId = null;
            IconColor = null;
            BgColor = null;
            Native = null;
            ContentType = null;
            ImageHash = null;
        }

        public void DeleteBanner()
        {
            BannerType = null;
            BannerColor = null;
            BannerContentType = null;
            BannerImageHash = null;
        }
    }
}
