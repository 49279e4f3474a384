/*
 * Publish note in plain and rich text for request types to inherit, exported to TypeScript.
 */
using Reinforced.Typings.Attributes;

namespace ValdeRo.Shared.Models;

[TsInterface]
public interface IWithPublishNote
{
    string? PublishNote { get; set; }
    string? PublishNoteRichText { get; set; }
}
