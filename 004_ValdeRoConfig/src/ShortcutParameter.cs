/*
 * Wraps a 6 or 22 character shortcut that is checked to be safe as a single path segment and
 * stored in lower case. As IParsable, it lets framework binding build it from strings. Parse
 * throws on bad input while TryParse returns false. The value also maps to a two-level directory
 * path under a storage root.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace ValdeRo.Config;

public record ShortcutParameter : IParsable<ShortcutParameter>
{
    public ShortcutParameter(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        if (!IsValid(value))
        {
            throw new ArgumentException("Shortcut must be 6 or 22 characters long.", nameof(value));
        }

        // Lower-casing makes shortcuts that differ only in case resolve to the same storage path.
        Value = value.ToLowerInvariant();
    }

    /// <summary>
    /// Checks the length and that no dot, path separator or invalid file name character is used.
    /// </summary>
    private static bool IsValid([NotNullWhen(true)] string? value) => 
        value is { Length: 22 or 6 }
        && value.IndexOfAny(new[] { '.', '/', '\\' }) < 0
        && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    public static ShortcutParameter Parse(string value) =>
        Parse(value, CultureInfo.InvariantCulture);

    public static ShortcutParameter Parse(string value, IFormatProvider? provider) =>
        new(value);

    public static bool TryParse([NotNullWhen(true)] string? value, [MaybeNullWhen(false)] out ShortcutParameter result) =>
        TryParse(value, CultureInfo.InvariantCulture, out result);

    public static bool TryParse([NotNullWhen(true)] string? value, IFormatProvider? provider, [MaybeNullWhen(false)] out ShortcutParameter result)
    {
        result = null;
        // Validating before construction keeps TryParse from throwing for bad input.
        if (!IsValid(value))
            return false;

        result = new ShortcutParameter(value);
        return true;
    }

    public string Value { get; init; }

    /// <summary>
    /// The first two pairs of characters become directories, so "ab12cd" maps to "ab/12/ab12cd".
    /// </summary>
    public string DiskoRelativeStoragePath => $"{Value[0..2]}/{Value[2..4]}/{Value}";

    public string GetDiskoRootStoragePath(string rootStorage)
    {
        return Path.Combine(rootStorage, DiskoRelativeStoragePath);
    }

    public override string ToString() => Value;
}
