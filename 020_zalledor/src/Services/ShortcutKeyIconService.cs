/*
 * Keeps the uploaded icon and banner images of shortcut keys and templates in step with their
 * stored icon data. Images live in the configured user-content bucket under a content-addressed
 * key built from the lowercased shortcut and a prefixed xxHash64 of the bytes. Template copies sit
 * in a template subfolder of the same shortcut path. The public methods read icon data with
 * GetTypedIconData, change it, and write it back with SetTypedIconData. The private helpers
 * upload, delete or copy the matching storage objects, and uploads and single deletes go through
 * Utility.RetryAction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Quaratia.Cloud.Shared.Utils;
using ValdeRo.Utility;

namespace zalledor.Services;

public class ShortcutKeyIconService
{
    public async Task DeleteIcon(ShortcutKey shortcutKey)
    {
        // The stored object is deleted before the data is cleared, because DeleteUploadedIcon
        // builds the key from the hash still held in the shortcut's icon data; clearing first
        // would lose that key and leave the object in storage.
        await DeleteUploadedIcon(shortcutKey);

        var iconData = shortcutKey.GetTypedIconData();
        if (iconData == null)
            return;

        iconData.DeleteIcon();
        shortcutKey.SetTypedIconData(iconData);
    }

    public async Task DeleteBanner(ShortcutKey shortcutKey)
    {
        // Same order as DeleteIcon: the banner object is removed while its hash can still be read
        // from the stored data.
        await DeleteUploadedBanner(shortcutKey);

        var iconData = shortcutKey.GetTypedIconData();
        if (iconData == null)
            return;

        iconData.DeleteBanner();
        shortcutKey.SetTypedIconData(iconData);
    }

    /// <summary>
    /// Removes the template copies of the uploaded icon and banner from the template subfolder of
    /// the target shortcut's path. The template's own icon data is not changed. Nothing happens
    /// when the template has no icon data or no target shortcut.
    /// </summary>
    public async Task DeleteIconData(Template template)
    {
        var iconData = template.GetTypedIconData();
        if (iconData == null)
            return;

        var shortcutKey = template.TargetShortcut;
        if (shortcutKey == null)
            return;

        var shortcut = shortcutKey.Shortcut;
        // Both deletes are started before either is awaited and are then awaited together; when
        // neither image is an upload, the method returns without calling storage.
        var tasks = new List<Task>();

        if (iconData.HasUploadedIcon)
        {
            var key = GetTemplateImageStorageKey(shortcut, iconData.ImageHash);
            var bucket = AxConfig.Current.S3UserContentBucket;
            tasks.Add(AxStorage.DeleteFileAsync(bucket, key));
        }

        if (iconData.HasUploadedBanner)
        {
            var key = GetTemplateImageStorageKey(shortcut, iconData.BannerImageHash);
            var bucket = AxConfig.Current.S3UserContentBucket;
            tasks.Add(AxStorage.DeleteFileAsync(bucket, key));
        }

        if (tasks.Count == 0)
            return;

        await Utility.RetryAction(() => Task.WhenAll(tasks));
    }

    public async Task<ChangeIconResult> ChangeIcon(ShortcutKey shortcutKey, IconData iconData, Stream? imageFile = null)
    {
        try
        {
            // The old uploaded icon is deleted only after a new one is uploaded, or when the icon
            // type is no longer an uploaded image.
            if (iconData.Type == IconType.UploadedImage && imageFile != null)
            {
                var result = await UploadIcon(shortcutKey, imageFile);
                if (!result.Success)
                    return new ChangeIconResult { Success = false, ErrorMessage = result.ErrorMessage };
                // Keys come from the image bytes, so uploading the same image again yields the
                // same hash and key. Deleting the old object in that case would remove the one
                // just uploaded. For example, an unchanged file puts the same icon_ plus hex on
                // both sides of this test, and the delete is skipped.
                if (shortcutKey.GetTypedIconData()?.ImageHash != result.ImageHash)
                    await DeleteUploadedIcon(shortcutKey);
                iconData.ImageHash = result.ImageHash;
            }
            else if (iconData.Type != IconType.UploadedImage)
            {
                await DeleteUploadedIcon(shortcutKey);
            }

            // When the type stays UploadedImage but no file is given, both branches above are
            // skipped and the stored object and hash are kept. The incoming data is then merged
            // into any existing data through Update, or stored as it is when the shortcut has
            // none.
            var existingData = shortcutKey.GetTypedIconData();
            if (existingData == null)
            {
                shortcutKey.SetTypedIconData(iconData);
            }
            else
            {
                existingData.Update(iconData);
                shortcutKey.SetTypedIconData(existingData);
            }
            // The result is read back from the shortcut, so it shows the merged data rather than
            // the iconData argument.
            return new ChangeIconResult { Success = true, IconData = shortcutKey.GetTypedIconData() };
        }
        catch (Exception ex)
        {
            // Any exception becomes a failure result with a fixed message; uploads or deletes that
            // finished before it are not undone.
            Log.Error("Error occurred while setting icon", ex);
            return new ChangeIconResult { Success = false, ErrorMessage = "Error occurred while setting icon." };
        }
    }

    public async Task<ChangeIconResult> ChangeBanner(ShortcutKey shortcutKey, IconData iconData, Stream? imageFile = null)
    {
        try
        {
            // Same order as ChangeIcon: the old banner object is removed only after the replacement
            // is uploaded, or when the banner type is no longer an uploaded image.
            if (iconData.BannerType == BannerType.UploadedImage && imageFile != null)
            {
                var result = await UploadBanner(shortcutKey, imageFile);
                if (!result.Success)
                    return new ChangeIconResult { Success = false, ErrorMessage = result.ErrorMessage };
                // Same hash test as in ChangeIcon, so uploading an identical banner again keeps
                // its object.
                if (shortcutKey.GetTypedIconData()?.BannerImageHash != result.ImageHash)
                    await DeleteUploadedBanner(shortcutKey);
                iconData.BannerImageHash = result.ImageHash;
            }
            else if (iconData.BannerType != BannerType.UploadedImage)
            {
                await DeleteUploadedBanner(shortcutKey);
            }

            var existingData = shortcutKey.GetTypedIconData();
            if (existingData == null)
            {
                shortcutKey.SetTypedIconData(iconData);
            }
            else
            {
                existingData.Update(iconData);
                shortcutKey.SetTypedIconData(existingData);
            }
            return new ChangeIconResult { Success = true, IconData = shortcutKey.GetTypedIconData() };
        }
        catch (Exception ex)
        {
            Log.Error("Error occurred while setting banner", ex);
            return new ChangeIconResult { Success = false, ErrorMessage = "Error occurred while setting banner." };
        }
    }

    public async Task CopyIcon(ShortcutKey from, ShortcutKey to)
    {
        try
        {
            var typedData = from.GetTypedIconData();
            if (typedData == null)
                return;

            // The source data is stored on the target as it is, replacing the target's data rather
            // than merging with it. The objects are then copied from the source's path to the
            // target's path under the same hashes, so those hashes resolve for the target.
            to.SetTypedIconData(typedData);

            if (typedData.Type == IconType.UploadedImage && !string.IsNullOrEmpty(typedData.ImageHash))
            {
                var bucket = AxConfig.Current.S3UserContentBucket;
                var sourceKey = GetImageStorageKey(from.Shortcut, typedData.ImageHash);
                var destKey = GetImageStorageKey(to.Shortcut, typedData.ImageHash);
                await AxStorage.CopyObjectAsync(bucket, sourceKey, bucket, destKey);
            }

            if (typedData.BannerType == BannerType.UploadedImage && !string.IsNullOrEmpty(typedData.BannerImageHash))
            {
                var bucket = AxConfig.Current.S3UserContentBucket;
                var sourceKey = GetImageStorageKey(from.Shortcut, typedData.BannerImageHash);
                var destKey = GetImageStorageKey(to.Shortcut, typedData.BannerImageHash);
                await AxStorage.CopyObjectAsync(bucket, sourceKey, bucket, destKey);
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged, so the caller gets no signal, and data already set on the
            // target stays in place.
            Log.Error("Error occurred while cloning icon", ex);
        }
    }

    public async Task ApplyTemplateIconData(Template templateFrom, ShortcutKey to, bool skipBanner)
    {
        try
        {
            var templateTypedData = templateFrom.GetTypedIconData();
            if (templateTypedData == null)
                return;

            // TargetShortcut is assumed to be set; if it is null, the exception is caught below
            // and only logged.
            var templateShortcut = templateFrom.TargetShortcut!.Shortcut;
            var existingTypedData = to.GetTypedIconData();
            // The template fills the icon and banner only where the target has none. skipBanner
            // forces hasNoBanner to false, so the template's banner is dropped and the target's
            // banner is kept. Example: a target with an icon but no banner, and skipBanner false,
            // receives only the template's banner.
            var hasNoIcon = existingTypedData == null || !existingTypedData.Type.HasValue;
            var hasNoBanner = !skipBanner && (existingTypedData == null || !existingTypedData.BannerType.HasValue);

            if (!hasNoIcon)
                templateTypedData.DeleteIcon();

            if (!hasNoBanner)
                templateTypedData.DeleteBanner();

            if (existingTypedData == null)
            {
                to.SetTypedIconData(templateTypedData);
            }
            else
            {
                existingTypedData.Update(templateTypedData);
                to.SetTypedIconData(existingTypedData);
            }

            // The copy conditions are checked on the trimmed template data, after DeleteIcon and
            // DeleteBanner ran. Objects move from the template subfolder to the target's regular
            // path.
            if (templateTypedData.Type == IconType.UploadedImage && !string.IsNullOrEmpty(templateTypedData.ImageHash))
            {
                var bucket = AxConfig.Current.S3UserContentBucket;
                var sourceKey = GetTemplateImageStorageKey(templateShortcut, templateTypedData.ImageHash);
                var destKey = GetImageStorageKey(to.Shortcut, templateTypedData.ImageHash);
                await AxStorage.CopyObjectAsync(bucket, sourceKey, bucket, destKey);
            }

            if (templateTypedData.BannerType == BannerType.UploadedImage && !string.IsNullOrEmpty(templateTypedData.BannerImageHash))
            {
                var bucket = AxConfig.Current.S3UserContentBucket;
                var sourceKey = GetTemplateImageStorageKey(templateShortcut, templateTypedData.BannerImageHash);
                var destKey = GetImageStorageKey(to.Shortcut, templateTypedData.BannerImageHash);
                await AxStorage.CopyObjectAsync(bucket, sourceKey, bucket, destKey);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Error occurred while cloning icon", ex);
        }
    }

    public async Task CopyIconToTemplate(Template template)
    {
        try
        {
            // The old template objects are deleted first, while the template still holds the
            // hashes that name them; after SetTypedIconData the lookup would find the new hashes
            // instead.
            await DeleteIconData(template);

            var shortcutKey = template.TargetShortcut!;
            var typedData = shortcutKey.GetTypedIconData();
            if (typedData == null)
                return;

            template.SetTypedIconData(typedData);

            if (typedData.Type == IconType.UploadedImage && !string.IsNullOrEmpty(typedData.ImageHash))
            {
                var bucket = AxConfig.Current.S3UserContentBucket;
                var sourceKey = GetImageStorageKey(shortcutKey.Shortcut, typedData.ImageHash);
                // Each image is copied from the shortcut's regular path into its own template
                // subfolder. The template therefore keeps its images when the shortcut's images
                // are later deleted or replaced.
                var destKey = GetTemplateImageStorageKey(shortcutKey.Shortcut, typedData.ImageHash);
                await AxStorage.CopyObjectAsync(bucket, sourceKey, bucket, destKey);
            }

            if (typedData.BannerType == BannerType.UploadedImage && !string.IsNullOrEmpty(typedData.BannerImageHash))
            {
                var bucket = AxConfig.Current.S3UserContentBucket;
                var sourceKey = GetImageStorageKey(shortcutKey.Shortcut, typedData.BannerImageHash);
                var destKey = GetTemplateImageStorageKey(shortcutKey.Shortcut, typedData.BannerImageHash);
                await AxStorage.CopyObjectAsync(bucket, sourceKey, bucket, destKey);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Error occurred while cloning icon", ex);
        }
    }

    /// <summary>
    /// Downloads the object for the given hash from the shortcut's regular path. Any failure is
    /// logged as a warning and returns null instead of throwing.
    /// </summary>
    public async Task<(MemoryStream stream, string contentType)?> GetUploadedImage(ShortcutKey shortcutKey, string imageHash)
    {
        var key = GetImageStorageKey(shortcutKey.Shortcut, imageHash);
        try
        {
            var (stream, contentType) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3UserContentBucket, key);
            return (stream, contentType);
        }
        catch (Exception ex)
        {
            Log.Warn($"Error occurred while downloading image for shortcut {shortcutKey.Shortcut} with hash {imageHash}", ex);
            return null;
        }
    }

    private static async Task<UploadIconResult> UploadIcon(ShortcutKey shortcutKey, Stream imageFile)
    {
        return await UploadImage(shortcutKey, imageFile, "icon_");
    }

    private static async Task<UploadIconResult> UploadBanner(ShortcutKey shortcutKey, Stream imageFile)
    {
        return await UploadImage(shortcutKey, imageFile, "banner_");
    }

    /// <summary>
    /// The prefix keeps icon and banner hashes apart, so the same bytes uploaded as an icon and as
    /// a banner get different keys.
    /// </summary>
    private static async Task<UploadIconResult> UploadImage(ShortcutKey shortcutKey, Stream imageFile, string hashPrefix)
    {
        // The input is buffered in memory so it can be read once for hashing and again on each
        // upload attempt, whatever the input stream supports.
        var uploadStream = new MemoryStream();
        await imageFile.CopyToAsync(uploadStream);
        uploadStream.Position = 0;
        var imageHash = hashPrefix + ComputeHash(uploadStream);
        uploadStream.Position = 0;
        var key = GetImageStorageKey(shortcutKey.Shortcut, imageHash);

        await Utility.RetryAction(async () =>
        {
            // The buffer is rewound on every attempt, because a failed try may have consumed part
            // of it.
            uploadStream.Position = 0;
            var bucket = AxConfig.Current.S3UserContentBucket;
            await AxStorage.UploadStreamToFileAsync(uploadStream, bucket, key);
        });

        // This method only builds success results; any error raised during the upload goes to the
        // caller's catch.
        return new UploadIconResult { Success = true, ImageHash = imageHash };
    }

    /// <summary>
    /// Deletes the object named by the hash now stored on the shortcut, and does nothing when no
    /// uploaded icon is recorded.
    /// </summary>
    private static async Task DeleteUploadedIcon(ShortcutKey shortcutKey)
    {
        var iconData = shortcutKey.GetTypedIconData();
        if (iconData == null || !iconData.HasUploadedIcon)
            return;

        var bucket = AxConfig.Current.S3UserContentBucket;
        var key = GetImageStorageKey(shortcutKey.Shortcut, iconData.ImageHash);
        await Utility.RetryAction(() => AxStorage.DeleteFileAsync(bucket, key));
    }

    private static async Task DeleteUploadedBanner(ShortcutKey shortcutKey)
    {
        var iconData = shortcutKey.GetTypedIconData();
        if (iconData == null || !iconData.HasUploadedBanner)
            return;

        var bucket = AxConfig.Current.S3UserContentBucket;
        var key = GetImageStorageKey(shortcutKey.Shortcut, iconData.BannerImageHash);
        await Utility.RetryAction(() => AxStorage.DeleteFileAsync(bucket, key));
    }

    /// <summary>
    /// Hashes the stream from its current position with xxHash64 and formats the value as hex
    /// without zero padding, then lowercases it; a value of 255 would give ff.
    /// </summary>
    private static string ComputeHash(Stream data)
    {
        var hash = Standart.Hash.xxHash.xxHash64.ComputeHash(data).ToString("X").ToLowerInvariant();
        return hash;
    }

    /// <summary>
    /// Spreads objects by the first two and the next two characters of the lowercased shortcut.
    /// Example: shortcut AbCdEf and hash icon_1a2b give icons/ab/cd/abcdef/icon_1a2b. A shortcut
    /// shorter than four characters makes the range slicing throw.
    /// </summary>
    private static string GetImageStorageKey(string shortcut, string hash)
    {
        var lowerCase = shortcut.ToLowerInvariant();
        return $"icons/{lowerCase[..2]}/{lowerCase[2..4]}/{lowerCase}/{hash}";
    }

    /// <summary>
    /// Same layout with a template segment, so a template copy never collides with the live object
    /// of the same hash: icons/ab/cd/abcdef/template/icon_1a2b.
    /// </summary>
    private static string GetTemplateImageStorageKey(string shortcut, string hash)
    {
        var lowerCase = shortcut.ToLowerInvariant();
        return $"icons/{lowerCase[..2]}/{lowerCase[2..4]}/{lowerCase}/template/{hash}";
    }
}
