/*
 * Search filter by date: Start and Type are required at creation, and End may be null.
 */
using System;
using Quaratia.Cloud.Search.Shared.Model;

namespace ValdeRo.Shared.Models.Search;

public record DateFilter
{
    public required DateTime Start { get; init; }
    public DateTime? End { get; init; }
    public required DateFilterTypes Type { get; init; }
}
