namespace Quaratia.Cloud.Shared.Utils
{
	using System;
	using System.Linq;
	using System.Text;
	using ValdeRo.Shared.Models;
	using Newtonsoft.Json;

	/// <summary>
	/// Extension methods for changesets.
	/// </summary>
	public static class ChangesetExtensions
	{
		/// <summary>
		/// Generates the string for a changeset.
		/// </summary>
		/// <param name="changeset">The changeset to convert.</param>
		/// <returns>The changeset string.</returns>
		public static string Stringify(this Changeset changeset)
		{
			// The message becomes the first line, and each entry follows on its own line as
			// "<Action> <Type>: <PackageName>".
			var sb = new StringBuilder(changeset.Message);
			sb.AppendLine();
			if (changeset.Entries != null)
			foreach (var entry in changeset.Entries)
			{
				// Any operation type other than Add or Edit is shown as "Deleted", and any
				// package type other than Page or Component as "Property".
				var action = entry.OperationType == OperationType.Add ? "New" :
					entry.OperationType == OperationType.Edit ? "Changed" : "Deleted";

				var type = entry.PackageType == PackageType.Page ? "Page" :
					entry.PackageType == PackageType.Component ? "Component" : "Property";

				sb.AppendLine($"{action} {type}: {entry.PackageName}");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Convert changeset string (or old style changeset) to string.
		/// </summary>
		/// <param name="changesetStr">The changeset string.</param>
		/// <returns>The appropriate string version of a changeset message. Otherwise <c>null</c>.</returns>
		public static string GetChangesetString(this string changesetStr)
		{
			if (TryParse(changesetStr, out var changeset))
			{
				return changeset.Stringify();
			}

			return null;
		}

		/// <summary>
		/// Parse changeset string.
		/// </summary>
		/// <param name="changesetStr">The changeset string.</param>
		/// <returns>The changeset object.</returns>
		public static Changeset Parse(string changesetStr)
		{
			return JsonConvert.DeserializeObject<Changeset>(changesetStr);
		}

		/// <summary>
		/// Try to parse changeset string.
		/// </summary>
		/// <param name="changesetStr">The changeset string.</param>
		/// <param name="changeset">The changeset object.</param>
		/// <returns><c>true</c>, if succeed. Otherwise <c>false</c>.</returns>
		public static bool TryParse(string changesetStr, out Changeset changeset)
		{
			changeset = null;

			try
			{
				changeset = Parse(changesetStr);
				// Parsing the JSON literal null gives no object, so it counts as a failure rather
				// than a success with a null changeset.
				return changeset != null;
			}
			catch
			{
				// Malformed JSON and null input both end up here, so callers such as
				// GetChangesetString get null instead of an exception.
				return false;
			}
		}

		/// <summary>
		/// Converts to string.
		/// </summary>
		/// <param name="changeset">The changeset to convert.</param>
		/// <returns>The JSON string version of the changeset.</returns>
		public static string Serialize(this Changeset changeset)
		{
			// Null members are left out, so the stored JSON holds only the fields that are set.
			return JsonConvert.SerializeObject(changeset, Formatting.None,
				new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
		}

		/// <summary>
		/// Validate changeset object.
		/// For old style changeset validate with old form message.
		/// </summary>
		/// <returns><c>true</c>, if valid, <c>false</c> otherwise.</returns>
		public static bool IsValid(this Changeset changeset, string oldFormatMessage)
		{
			// With no old-format message there is nothing to check against, so every changeset
			// passes.
			if (string.IsNullOrEmpty(oldFormatMessage))
			{
				return true;
			}

			// Each "(Page)", "(Component)" or "(Property)" marker in the old message needs at
			// least one entry of that package type. Null entries fail whenever a marker is
			// present.
			if (oldFormatMessage.IndexOf("(Page)") >= 0)
			{
				if (changeset.Entries == null || !changeset.Entries.Any(x => x.PackageType == PackageType.Page))
				{
					return false;
				}
			}

			if (oldFormatMessage.IndexOf("(Component)") >= 0)
			{
				if (changeset.Entries == null || !changeset.Entries.Any(x => x.PackageType == PackageType.Component))
				{
					return false;
				}
			}

			if (oldFormatMessage.IndexOf("(Property)") >= 0)
			{
				if (changeset.Entries == null || !changeset.Entries.Any(x => x.PackageType == PackageType.Property))
				{
					return false;
				}
			}

			return true;
		}
	}
}
