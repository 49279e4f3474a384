/*
 * Published-note index request: adds required note text to the inherited members, and its copy
 * constructor copies that text after the base copy.
 */
using System.Diagnostics.CodeAnalysis;

namespace Quaratia.Cloud.Search.Shared.Model;

public record PublishNoteIndexRequest : NodeChildIndexRequest
{
	public PublishNoteIndexRequest()
	{
	}

	[SetsRequiredMembers]
	protected PublishNoteIndexRequest(PublishNoteIndexRequest original) : base(original)
	{
		Text = original.Text;
	}

	public required string Text { get; init; }
}
