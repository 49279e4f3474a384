namespace Quaratia.Cloud.Shared.Utils
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using ValdeRo.Model.NH;
	using ValdeRo.Shared.Models;
	using NHibernate;
	using Newtonsoft.Json;

	/// <summary>
	/// Extension methods for rich text.
	/// </summary>
	public static class RichTextExtensions
	{
		/// <summary>
		/// Converts a rich text comment to just its comment string representation.
		/// </summary>
		/// <param name="comment">The comment to convert.</param>
		/// <returns>The string version of the comment.</returns>
		public static string Stringify(this RichTextComment comment)
		{
			return GetFromRichTextNodes(comment.Flatten());
		}

		/// <summary>
		/// Converts rich text to just its string representation.
		/// </summary>
		/// <param name="richText">The rich text to convert.</param>
		/// <returns>The string version of the rich text.</returns>
		public static string Stringify(this RichText richText)
		{
			return GetFromRichTextNodes(richText.FindAll(_ => true));
		}

		/// <summary>
		/// Gets data from rich text node.
		/// </summary>
		/// <param name="nodes">Rich text nodes.</param>
		/// <returns>String from rich text node.</returns>
		private static string GetFromRichTextNodes(IEnumerable<RichTextNode> nodes)
		{
			var output = new System.Text.StringBuilder();
			foreach (var node in nodes)
			{
				// Node types are compared ignoring case. A mention adds its label and an emoji
				// adds its native character. Nodes without that attribute add nothing.
				if (node.type.Equals("mention", StringComparison.OrdinalIgnoreCase))
				{
					// Mention node i.e.,
					//
					// {
					//   "type": "mention",
					//   "attrs": {
					//     "id": "<user-id>",
					//     "index": "0",
					//     "label": "User"
					//   }
					// }
					//
					if (node.attrs.TryGetValue("label", out var label))
					{
						output.Append(label);
					}
				}
				else if (node.type.Equals("emoji", StringComparison.OrdinalIgnoreCase))
				{
					//Emoji Node i.e.,
					//
					//{
					//        "type": "emoji",
					//        "attrs": {
					//          "id": "wave",
					//          "name": "Wave",
					//          "unified": "1f44b",
					//          "shortName": "wave",
					//          "custom": false,
					//          "native": "👋",
					//          "search": "Wave",
					//          "addCustomToPool": null,
					//          "forceSize": null,
					//          "emoji": null
					//        },
					//        "content": null
					//},
					if(node.attrs.TryGetValue("native", out var nativeValue))
					{
						output.Append(nativeValue);
					}
				}
				else if (node.type.Equals("text", StringComparison.OrdinalIgnoreCase))
				{
					// Regular text.
					output.Append(node.text);
				}
				else
				{
					// Anything else with a link.
					if (RichTextNodeTypes.LinkTypes.Contains(node.type, StringComparer.OrdinalIgnoreCase) &&
						node.attrs.TryGetValue("url", out var url))
					{
						// A link node can add both its url and its own text.
						output.Append(url);
					}

					// Anything else with text contents.
					if (!string.IsNullOrEmpty(node.text))
					{
						output.Append(node.text);
					}

					// Support new lines for paragraphs.
					if (node.type.Equals("paragraph", StringComparison.OrdinalIgnoreCase))
					{
						// Children come after their paragraph in the flattened order, so this
						// newline goes before the paragraph's text, not after it. For example,
						// paragraph "a" then paragraph "b" gives "\na\nb".
						output.Append(Environment.NewLine);
					}
				}
			}

			return output.ToString();
		}

		/// <summary>
		/// Searches all rich text nodes that satisfy condition.
		/// </summary>
		/// <param name="node">First rich text node.</param>
		/// <param name="func">Function with a condition.</param>
		/// <returns>Enumerator of found nodes.</returns>
		private static IEnumerable<RichTextNode> FindAll(this RichTextNode node, Func<RichTextNode, bool> func)
		{
			// Depth-first pre-order: a parent is yielded before its children, so the flattened
			// order matches reading order. Evaluation is lazy, so changes to the tree before
			// enumeration are seen.
			if (func(node))
			{
				yield return node;
			}

			if (node.content != null)
			{
				foreach (var childNode in node.content)
				{
					foreach (var n in childNode.FindAll(func))
					{
						yield return n;
					}
				}
			}
		}

		/// <summary>
		/// Flattens a comment into a collection of rich text nodes.
		/// </summary>
		/// <param name="comment">The comment to flatten.</param>
		/// <returns>A collection of rich text nodes.</returns>
		public static IEnumerable<RichTextNode> Flatten(this RichTextComment comment)
		{
			return comment.Content.FindAll(_ => true);
		}

		/// <summary>
		/// Flattens rich text into a collection of rich text nodes.
		/// </summary>
		/// <param name="richText">The rich text to flatten.</param>
		/// <returns>A collection of rich text nodes.</returns>
		public static IEnumerable<RichTextNode> Flatten(this RichText richText)
		{
			return richText.FindAll(_ => true);
		}

		/// <summary>
		/// Gets the quote text from a rich text if it exists.
		/// </summary>
		/// <param name="richTextString">The rich text to get the quote text from.</param>
		/// <returns>The quote text if it exists or an empty string.</returns>
		public static string GetQuotedText(this string richTextString)
		{
			try
			{
				// Bad JSON, null input or several quoted nodes all give an empty string here.
				return GetQuotedText(JsonConvert.DeserializeObject<RichTextComment>(richTextString));
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Gets the quote text from the comment if it exists.
		/// </summary>
		/// <param name="comment">The comment to get the quote text from.</param>
		/// <returns>The quote text if it exists or an empty string.</returns>
		public static string GetQuotedText(this RichTextComment comment)
		{
			return comment.Content.GetQuotedText();
		}

		/// <summary>
		/// Gets the quote text from the rich text if it exists.
		/// </summary>
		/// <param name="richText">The rich text to get the quote text from.</param>
		/// <returns>The quote text if it exists or an empty string.</returns>
		public static string GetQuotedText(this RichText richText)
		{
			// Find the quoted text node.
			var quotedTextNode = richText
				.FindAll(node => node.type.Equals("quotedText", StringComparison.OrdinalIgnoreCase))
				.SingleOrDefault();

			// Return the text attribute on the node.
			if (quotedTextNode != null && quotedTextNode.attrs.TryGetValue("text", out var text))
			{
				return text;
			}

			return string.Empty;
		}

		/// <summary>
		/// Gets the mentioned users from a comment.
		/// </summary>
		/// <param name="comment">The comment to get the mentioned users from.</param>
		/// <returns>Enumerable of GUIDs for the mentioned users.</returns>
		public static IEnumerable<Guid> GetMentionedUsers(this RichTextComment comment)
		{
			return comment.Content.GetMentionedUsers();
		}

		/// <summary>
		/// Gets the mentioned users from a rich text.
		/// </summary>
		/// <param name="richText">The rich text to get the mentioned users from.</param>
		/// <returns>Enumerable of GUIDs for the mentioned users.</returns>
		public static IEnumerable<Guid> GetMentionedUsers(this RichText richText)
		{
			// Find all 'mention' nodes.
			var mentionNodes = richText
				.FindAll(node => node.type.Equals("mention", StringComparison.OrdinalIgnoreCase));

			foreach (var mentionNode in mentionNodes)
			{
				// Get the 'id' attribute and parse it into a GUID.
				if (mentionNode.attrs.TryGetValue("id", out var id) && Guid.TryParse(id, out var guid))
				{
					yield return guid;
				}
			}
		}

		/// <summary>
		/// Gets the mentioned users from rich text.
		/// </summary>
		/// <param name="richTextString">The rich text to get the mentioned users from.</param>
		/// <param name="session">The NHibernate session.</param>
		/// <param name="isRichTextCommentFormat">Indicates whether the rich text is a comment.</param>
		/// <returns>List of mentioned users.</returns>
		public static IList<User> GetMentionedUsers(this string richTextString, ISession session,
			bool isRichTextCommentFormat = true)
		{
			// The id list is empty when parsing fails, so a bad string still queries users with no
			// ids.
			return User.GetUsersByGuid(richTextString.GetMentionedUsersIds(isRichTextCommentFormat), session, true, false);
		}

		/// <summary>
		/// Gets the list of mentioned users ids.
		/// </summary>
		/// <param name="richTextString">The rich text to get the mentioned users from.</param>
		/// <param name="isRichTextCommentFormat">Indicates whether the rich text is a comment.</param>
		/// <returns>List of mentioned users.</returns>
		public static IList<Guid> GetMentionedUsersIds(this string richTextString, bool isRichTextCommentFormat = true)
		{
			try
			{
				if (isRichTextCommentFormat)
				{
					return JsonConvert.DeserializeObject<RichTextComment>(richTextString).GetMentionedUsers().ToList();
				}

				return JsonConvert.DeserializeObject<RichText>(richTextString).GetMentionedUsers().ToList();
			}
			catch
			{
				// Unparseable input gives an empty list instead of an exception, so callers treat
				// it as "no mentions".
				return new List<Guid>();
			}
		}

		/// <summary>
		/// Replaces deleted users mentions with 'DELETED' label and return revised rich text.
		/// </summary>
		/// <param name="richTextString">The rich text.</param>
		/// <param name="deletedUsersIds">The list of deleted users.</param>
		/// <returns>Revised rich text.</returns>
		public static string ReplaceDeletedUsersMentions(this string richTextString, List<Guid> deletedUsersIds)
		{
			// Unlike the other string helpers, parse errors here are not caught and reach the
			// caller.
			var comment = JsonConvert.DeserializeObject<RichTextComment>(richTextString);
			var richText = comment.Content;
			var mentionedUsersIds = comment.GetMentionedUsers().ToList();

			//If no mentions, or none of the mentioned users are deleted, we don't need to change the comment
			if (!deletedUsersIds.Any(deletedUser => mentionedUsersIds.Contains(deletedUser)))
			{
				// The original string is returned unchanged, so the JSON is not reformatted when
				// nothing is replaced.
				return richTextString;
			}

			// Find all 'mention' nodes.
			var mentionNodes = richText
				.FindAll(node => node.type.Equals("mention", StringComparison.OrdinalIgnoreCase));

			foreach (var mentionNode in mentionNodes)
			{
				// Get the 'id' attribute and parse it into a GUID.
				if (mentionNode.attrs.TryGetValue("id", out var id) && Guid.TryParse(id, out var guid) && deletedUsersIds.Contains(guid))
				{
					// Only the label changes. The id stays, so the user can still be found as
					// mentioned.
					mentionNode.attrs["label"] = "DELETED";
				}
			}

			// The default settings write null members, unlike Serialize, so the output can differ
			// from the input even in untouched nodes.
			return JsonConvert.SerializeObject(comment);
		}

		/// <summary>
		/// Trims leading and ending whitespace from the text nodes of a rich text
		/// </summary>
		/// <param name="richText">Rich text to trim</param>
		public static void Trim(this RichText richText)
		{
			try
			{
				List<RichTextNode> nodesToRemove = new List<RichTextNode>();

				bool breakLeadingLoop = false;
				// Only the leading run is trimmed. Top-level nodes with no content are queued for
				// removal and skipped, and the loop stops at the first node that has children.
				foreach (var node in richText.content)
				{
					if (node.content == null)
					{
						nodesToRemove.Add(node);
					}
					else
					{
						// Only the first child is looked at. A non-text first child, such as a
						// mention, stops trimming with nothing changed.
						foreach (var childNode in node.content)
						{
							if (childNode.type.Equals("text", StringComparison.OrdinalIgnoreCase))
							{
								childNode.text = childNode.text.TrimStart();
								if (string.IsNullOrEmpty(childNode.text))
								{
									// Removing here is safe during the foreach because the loop
									// always breaks right after, before the enumerator moves on. A
									// paragraph left empty is queued for removal.
									node.content.Remove(childNode);
									if (node.content.Count == 0)
									{
										nodesToRemove.Add(node);
										break;
									}
								}
							}
							breakLeadingLoop = true;
							break;
						}

						if (breakLeadingLoop)
						{
							break;
						}
					}
				}

				bool breakEndingLoop = false;
				// This is the same pass in reverse for trailing blank space. It stops at the last
				// node that has children.
				foreach (var node in richText.content.AsEnumerable().Reverse())
				{
					if (node.content == null)
					{
						nodesToRemove.Add(node);
					}
					else
					{
						foreach (var childNode in node.content.AsEnumerable().Reverse())
						{
							if (childNode.type.Equals("text", StringComparison.OrdinalIgnoreCase))
							{
								childNode.text = childNode.text.TrimEnd();
								if (string.IsNullOrEmpty(childNode.text))
								{
									// If the last text child trims to nothing but has siblings, it
									// becomes a single space instead of being removed. This keeps
									// the paragraph and its other children in place.
									if (node.content.Count > 1)
									{
										childNode.text = " ";
									}
									else
									{
										nodesToRemove.Add(node);
										break;
									}
								}
							}
							breakEndingLoop = true;
							break;
						}

						if (breakEndingLoop)
						{
							break;
						}
					}
				}
				
				// Removal waits until both passes are done, because changing richText.content
				// inside either foreach would break the enumeration. A node can be queued twice,
				// and the second Remove just returns false.
				foreach(var nodeToRemove in nodesToRemove)
				{
					richText.content.Remove(nodeToRemove);
				}
			}
			catch
			{
				//Failing to actually trim is not a reason to break anything
			}
		}

		/// <summary>
		/// Strip all markup from a rich text string
		/// </summary>
		/// <param name="richText">Rich text as json string</param>
		/// <returns>Plain text, or empty string</returns>
		public static string GetCleanTextFromRichString(this string richText)
		{
			try
			{
				var cleanText = JsonConvert.DeserializeObject<RichText>(richText);
				// The JSON literal null deserializes to null, which gives an empty string like any
				// other failure.
				if (cleanText != null)
				{
					return cleanText.Stringify();
				}
			}
			catch
			{
			}

			return string.Empty;
		}

		/// <summary>
		/// Get rich text as json string from plain text.
		/// </summary>
		/// <param name="text">Plain text.</param>
		/// <returns>Rich text as json string representation.</returns>
		public static string GetRichTextString(this string text)
		{
			return new RichText(text).Serialize();
		}

		/// <summary>
		/// Parse rich text string.
		/// </summary>
		/// <param name="richText">The rich text json string.</param>
		/// <returns>The rich text object.</returns>
		public static RichText Parse(string richText)
		{
			return JsonConvert.DeserializeObject<RichText>(richText);
		}

		/// <summary>
		/// Try to parse rich text json string.
		/// </summary>
		/// <param name="richTextStr">The rich text json string.</param>
		/// <param name="richText">The rich text.</param>
		/// <returns><c>true</c>, if succeed. Otherwise <c>false</c>.</returns>
		public static bool TryParse(string richTextStr, out RichText richText)
		{
			richText = null;
			// Null or empty input fails early without calling the deserializer.
			if (string.IsNullOrEmpty(richTextStr))
			{
				return false;
			}

			try
			{
				richText = Parse(richTextStr);
				// The JSON literal null parses to no object, so it counts as a failure.
				return richText != null;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Converts to string.
		/// </summary>
		/// <param name="richText">The rich text to convert.</param>
		/// <returns>The JSON string version of the rich text.</returns>
		public static string Serialize(this RichText richText)
		{
			// Null members are left out, so the output is smaller than JsonConvert.SerializeObject
			// with default settings.
			return JsonConvert.SerializeObject(richText, Formatting.None,
				new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
		}
	}
}
