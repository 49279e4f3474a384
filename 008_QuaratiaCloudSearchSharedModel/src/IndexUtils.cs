/*
 * Builds tilde-separated index ids of the form shortcut~packageId~kind and recovers the package
 * GUID from such ids.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Quaratia.Cloud.Search.Shared.Model;

public static class IndexUtils
{
	public static string GetDocId(string shortcut, Guid packageId)
	{
		return $"{shortcut}~{packageId}~document";
	}

	public static string GetCanvasId(string shortcut, Guid packageId)
	{
		return $"{shortcut}~{packageId}~canvas";
	}

	public static string GetRpId(string shortcut, Guid packageId)
	{
		return $"{shortcut}~{packageId}~rp";
	}

	public static Guid RpPageIdToGuid(string pageId)
	{
		// With three parts the GUID is the middle one; any other count uses the first part, and
		// Guid.Parse throws if it isn't a GUID.
		var parts = pageId.Split("~");

		// A few test data cases don't include the type: "0adc2df0-08f0-422f-8010-b81ac6959ae3"
		if (parts.Length == 3)
		{
			return Guid.Parse(parts[1]);
		}

		return Guid.Parse(parts.First());
	}
}
