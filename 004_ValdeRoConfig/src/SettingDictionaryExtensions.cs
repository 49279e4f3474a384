/*
 * Typed readers over ISettingDictionary, plus an ISettingDictionary backed by a
 * NameValueCollection. Each parsing reader passes the raw string to the matching TryParse and
 * returns the caller's default when the key is missing or the text does not parse, so bad values
 * never throw. GetRequired is the only reader that throws, and only on a missing or empty value.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Configuration;
using System.Collections.Specialized;

namespace ValdeRo.Config;

public static class SettingDictionaryExtensions
{
    /// <summary>
    /// A non-null default guarantees a non-null result; a present key returns its raw value, even
    /// when empty.
    /// </summary>
    [return: NotNullIfNotNull(nameof(defaultValue))]
    public static string? Get(this ISettingDictionary settingDictionary, string key, string? defaultValue = null)
        => settingDictionary[key] ?? defaultValue;

    public static string GetRequired(this ISettingDictionary settingDictionary, string key)
    {
        var value = settingDictionary[key];
        if (string.IsNullOrEmpty(value))
        {
            throw new Exception($"Required configuration value '{key}' is missing.");
        }
        return value;
    }
    public static bool GetBool(this ISettingDictionary settingDictionary, string key, bool defaultValue = false)
    {
        return bool.TryParse(settingDictionary[key], out var parsedValue)
               ? parsedValue
               : defaultValue;
    }

    public static bool? GetBoolOptional(this ISettingDictionary settingDictionary, string key, bool? defaultValue = null)
    {
        return bool.TryParse(settingDictionary[key], out var parsedValue)
               ? parsedValue
               : defaultValue;
    }
    public static int GetInt(this ISettingDictionary settingDictionary, string key, int defaultValue = 0)
    {
        return int.TryParse(settingDictionary[key], out var parsedValue)
               ? parsedValue
               : defaultValue;
    }

    public static int? GetIntOptional(this ISettingDictionary settingDictionary, string key, int? defaultValue = null)
    {
        return int.TryParse(settingDictionary[key], out var parsedValue)
               ? parsedValue
               : defaultValue;
    }

    /// <summary>
    /// Parsing uses the current culture, so 1.5 can fail in a culture with a comma decimal
    /// separator and return the default.
    /// </summary>
    public static double GetDouble(this ISettingDictionary settingDictionary, string key, double defaultValue = 0)
    {
        return double.TryParse(settingDictionary[key], out var parsedValue)
               ? parsedValue
               : defaultValue;
    }

    public static double? GetDoubleOptional(this ISettingDictionary settingDictionary, string key, double? defaultValue = null)
    {
        return double.TryParse(settingDictionary[key], out var parsedValue)
               ? parsedValue
               : defaultValue;
    }
}

public class NameValueSettingManager : ISettingDictionary
{
    NameValueCollection Collection { get; set; }

    public NameValueSettingManager(NameValueCollection collection)
    {
        Collection = collection;
    }

    /// <summary>
    /// AsEnumerable(true) yields keys relative to the section, so a ConnectionStrings section gives
    /// the key ApplicationServices, which is what InitKeys looks up. Deeper keys keep the colon
    /// form.
    /// </summary>
    public NameValueSettingManager(IConfiguration configuration)
    {
        Collection = new NameValueCollection();

        // Flatten the configuration into the NameValueCollection
        foreach (var config in configuration.AsEnumerable(true))
        {
            Collection.Add(config.Key, config.Value);
        }
    }

    /// <summary>
    /// The collection's default comparer ignores case, a missing key gives null for the layered
    /// lookups to fall through on, and repeated keys come back joined with commas.
    /// </summary>
    public string this[string key] => Collection[key];
    public IEnumerable<string> AllKeys => Collection.AllKeys;
}
