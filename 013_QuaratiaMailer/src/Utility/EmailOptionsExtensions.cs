/*
 * Helpers for EmailOptions and image lists. One fills in missing sender fields from configuration,
 * one merges a second options object into the first, and one downloads stored images and turns
 * them into Base64 EmailImage records. The first two change the target object in place. The third
 * awaits each download in turn.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ValdeRo.Config;
using ValdeRo.Utility;
using System.Threading.Tasks;

namespace Quaratia.Mailer.Utility;

public static class EmailOptionsExtensions
{
    public static void EnsureRequiredOptions(this EmailOptions options)
    {
        if (string.IsNullOrEmpty(options.FromAddress))
        {
            // The fallback applies only when the config value is null; an empty config string is
            // kept as it is.
            options.FromAddress = AxConfig.Current.EmailSenderAddress ?? "notifications@company.example";
        }

        if (string.IsNullOrEmpty(options.FromName))
        {
            options.FromName = AxConfig.Current.EmailSender ?? "Example";
        }
    }

    public static void Override(this EmailOptions target, EmailOptions source)
    {
        if (source == null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(source.FromAddress))
        {
            target.FromAddress = source.FromAddress;
        }

        if (!string.IsNullOrEmpty(source.FromName))
        {
            target.FromName = source.FromName;
        }

        if (!string.IsNullOrEmpty(source.ReplyToAddress))
        {
            target.ReplyToAddress = source.ReplyToAddress;
        }

        // Images is replaced by reference, not merged, and a null source list leaves the target's
        // list unchanged.
        if (source.Images != null)
        {
            target.Images = source.Images;
        }

        // Headers are merged key by key, and a source value replaces a target value with the same
        // key. For example, target {A:1,B:2} with source {B:3} gives {A:1,B:3}.
        if (source.CustomHeaders.Count > 0)
        {
            foreach (var customHeader in source.CustomHeaders)
            {
                if (target.CustomHeaders.ContainsKey(customHeader.Key))
                {
                    target.CustomHeaders[customHeader.Key] = customHeader.Value;
                }
                else
                {
                    target.CustomHeaders.Add(customHeader.Key, customHeader.Value);
                }

            }
        }
    }

    public static async Task<List<EmailImage>> ToEmailImages(this List<string> sourceImages)
    {
        List<EmailImage> targetImages = null;
        // Null or empty input returns null, not an empty list.
        if (sourceImages != null && sourceImages.Count > 0)
        {
            targetImages = new List<EmailImage>();
            foreach (var img in sourceImages)
            {
                MemoryStream stream = null;
                string contentType = null;
                await
                    ValdeRo.Utility.Utility.RetryAction(async () => { (stream, contentType) = await AxStorage.DownloadFileToStreamAsync(AxConfig.Current.S3FbImgPersist,img); });

                // A download that yields no stream is skipped, so the result can have fewer items
                // than the input, or none at all.
                if (stream != null)
                {
                    // Name is a new GUID-based value, not the stored file name, and a missing
                    // content type falls back to image/png.
                    var emailImage = new EmailImage
                    {
                        Content = Convert.ToBase64String(stream.ToArray()), 
                        Type = !string.IsNullOrEmpty(contentType) ? contentType : EmailImage.DefaultContentType,
                        Name = $"attachment_{Guid.NewGuid()}" 
                    };
                    targetImages.Add(emailImage);
                    stream.Dispose();
                }
            }
        }

        return targetImages;

    }
}
