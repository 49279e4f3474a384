/*
 * Fields of a shortcut update request, plus the publish note fields it inherits, exported as a
 * TypeScript interface.
 */
using Reinforced.Typings.Attributes;
using System.ComponentModel.DataAnnotations;

namespace ValdeRo.Shared.Models;

[TsInterface]
public interface IUpdateShortcutRequest : IWithPublishNote
{
    string? Name { get; set; }

    /// <summary>
    /// Asks that an empty password stay an empty string rather than become null.
    /// </summary>
    [DisplayFormat(ConvertEmptyStringToNull = false)]
    string? Password { get; set; }

    bool? IsUserOnly { get; set; }

    string? ConfigId { get; set; }

    string? Description { get; set; }
}
