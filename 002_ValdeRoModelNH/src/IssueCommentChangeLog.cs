/*
 * A snapshot of a comment's ID, issue ID, author, text and creation time, taken when the comment
 * is edited or deleted. It keeps those values after the comment itself changes.
 */
using System;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
	public class IssueCommentChangeLog : IdObject
	{
		public enum CommentOperation
		{
			Edit,
			Delete
		}

		public IssueCommentChangeLog() { }

		/// <summary>
		/// toChange.Issue must be set; reading its Id on a null Issue throws
		/// NullReferenceException.
		/// </summary>
		public IssueCommentChangeLog(CommentOperation operation, IssueComment toChange)
		{
			Operation = operation;
			CommentId = toChange.Id;
			IssueId = toChange.Issue.Id;
			Commenter = toChange.Commenter;
			CommentText = toChange.CommentText;
			CommentCreatedOn = toChange.CreatedOn;
		}

		public virtual CommentOperation Operation { get; set; }
		public virtual Guid CommentId { get; set; }
		public virtual Guid IssueId { get; set; }
		public virtual String Commenter { get; set; }
		public virtual String CommentText { get; set; }
		public virtual DateTime CommentCreatedOn { get; set; }
	}
}
