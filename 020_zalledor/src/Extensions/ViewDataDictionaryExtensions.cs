/*
 * Stores and reads ClientAppMetaTags in view data under one shared key, so a controller can set
 * them and a view can read them.
 */
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
namespace zalledor.Extensions
{
    public static class ViewDataDictionaryExtensions
    {
        public static void SetClientAppMetaTags(this ViewDataDictionary viewData, ClientAppMetaTags? metaTags)
        {
            viewData["ClientAppMetaTags"] = metaTags;
        }

        public static ClientAppMetaTags? GetClientAppMetaTags(this ViewDataDictionary viewData)
        {
            if (!viewData.TryGetValue("ClientAppMetaTags", out var raw))
                return null;
            // A missing key and a value of another type both give null.
            return raw as ClientAppMetaTags;
        }
    }
}
