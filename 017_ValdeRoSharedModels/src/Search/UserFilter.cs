/*
 * Search filter by user: both the user ids and the filter type are required.
 */
using System;
using Quaratia.Cloud.Search.Shared.Model;

namespace ValdeRo.Shared.Models.Search;

public record UserFilter
{
	public required Guid[] UserIds { get; init; }
	public required UserFilterTypes Type  { get; init; }
}
