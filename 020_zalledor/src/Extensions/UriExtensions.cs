/*
 * Adds a Uri extension that returns a copy of the URL with every value of one query key removed.
 */
using System.Web;

using Microsoft.AspNetCore.WebUtilities;

namespace zalledor.Extensions;

public static class UriExtensions
{
    public static Uri DropQueryItem(this Uri uri, string key)
    {
        var queryParams = QueryHelpers.ParseQuery(uri.Query);
        queryParams.Remove(key);
        var query = string.Join("&", queryParams.SelectMany(e => e.Value.Select(v => e.Key + "=" + HttpUtility.UrlEncode(v))));
        var path = uri.GetLeftPart(UriPartial.Path);
        var output = queryParams.Count > 0 ? $"{path}?{query}{uri.Fragment}" : $"{path}{uri.Fragment}";
        return new Uri(output);
    }
}
