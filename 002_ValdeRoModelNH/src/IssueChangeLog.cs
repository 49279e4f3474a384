/*
 * A snapshot record of an issue made when it is deleted, edited, resolved or unresolved. The
 * constructor copies the issue's ID, code, package, description, creator, last modifier and
 * creation time. Later changes to the issue do not alter the copied ID, text and dates. The
 * parameterless constructor leaves every field unset.
 */
using System;
using NHibernate;
using NHibernate.Criterion;

namespace ValdeRo.Model.NH
{
	public class IssueChangeLog : IdObject
	{
		public enum IssueOperation
		{
			Delete,
			Edit,
			Resolve,
			Unresolve,
		}

		public IssueChangeLog() { }

		/// <summary>
		/// Read the issue before applying the change so that the log holds the prior values.
		/// </summary>
		public IssueChangeLog(IssueOperation operation, Issue toChange)
		{
			Operation = operation;
			IssueId = toChange.Id;
			IssueCode = toChange.IssueCode;
			PackageInfo = toChange.PackageInfo;
			Description = toChange.Description;
			Creator = toChange.Creator;
			LastModifiedBy = toChange.LastModifiedBy;
			IssueCreatedOn = toChange.CreatedOn;
		}

		public virtual IssueOperation Operation { get; set; }
		public virtual Guid IssueId { get; set; }
		public virtual String IssueCode { get; set; }
		public virtual PrototypePackageInfo PackageInfo { get; set; }
		public virtual String Description { get; set; }
		public virtual String Creator { get; set; }
		public virtual String LastModifiedBy { get; set; }
		public virtual DateTime IssueCreatedOn { get; set; }
	}
}
