/*
 * Describes a page to index (id, shortcut, page type, optional text fragments) and serializes it
 * through a source-generated JSON context.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaratia.Cloud.Search.Shared.Model;

public record DiskoUpdateIndexRequest
{	
	public static readonly JsonSerializerOptions OPTIONS = new()
	{
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	public DiskoUpdateIndexRequest()
	{
	}

	/// <summary>
	/// Record copy constructor behind with-expressions; the attribute lets it stand in for the
	/// required initializers.
	/// </summary>
	[SetsRequiredMembers]
	protected DiskoUpdateIndexRequest(DiskoUpdateIndexRequest original)
	{
		Id = original.Id;
		Shortcut = original.Shortcut;
		PageType = original.PageType;
		// Shares the array reference with the original.
		TextFragments = original.TextFragments;
	}

	public required string Id { get; init; }
	public required string Shortcut { get; init; }
	public required PageType PageType { get; init; }
	public TextFragment[]? TextFragments { get; init; }

	public string ToJsonString() => JsonSerializer.Serialize(this, IndexRequestJsonSerializerContext.Default.DiskoUpdateIndexRequest);

	/// <summary>
	/// Deserializes as IndexRequest, not this record; JSON null yields null.
	/// </summary>
	public static IndexRequest? FromJsonString(string jsonString) => JsonSerializer.Deserialize(jsonString, IndexRequestJsonSerializerContext.Default.IndexRequest);
}
