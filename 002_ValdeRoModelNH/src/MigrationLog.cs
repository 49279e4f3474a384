/*
 * Records a user migration between sub-instances and saves it in the caller's session.
 * CreateLogEntry fills the source and target ids and joins the filesystem and user id lists into
 * comma-separated strings. It then calls session.Save and leaves Progress and CompletedOn unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NHibernate;

namespace ValdeRo.Model.NH
{
public class MigrationLog : IdObject
{
	public virtual Guid SourceSubInstanceId { get; set; }
	public virtual Guid TargetSubInstanceId { get; set; }
	public virtual Guid SourceUserId { get; set; }
	public virtual Guid TargetUserId { get; set; }
	public virtual string FilesystemIds { get; set; }
	public virtual string UserIds { get; set; }
	public virtual string Progress { get; set; }
	public virtual DateTime? CompletedOn { get; set; }

	public static MigrationLog CreateLogEntry(User sourceUser, Guid sourceSubInstanceId, User targetUser, Guid targetSubInstanceId, IList<Guid> filesystemIds, IList<Guid> userIds, ISession session)
	{
		MigrationLog log = new MigrationLog
		{
			SourceSubInstanceId = sourceSubInstanceId,
			TargetSubInstanceId = targetSubInstanceId,
			SourceUserId = sourceUser.Id,
			TargetUserId = targetUser.Id
		};
		// A null filesystem list returns null before anything is saved. An empty list saves an
		// empty FilesystemIds string.
		if (filesystemIds == null) return null;
		StringBuilder filesystemIdsStr = new StringBuilder();
		// Commas go only between items, so ids a, b and c become "a,b,c" with no trailing comma.
		for(int i = 0; i < filesystemIds.Count; i++)
		{
			filesystemIdsStr.Append(filesystemIds[i].ToString());
			if (i != filesystemIds.Count - 1)
			{
				filesystemIdsStr.Append(',');
			}
		}
		log.FilesystemIds = filesystemIdsStr.ToString();
		// For a null or empty user list, UserIds stays null rather than empty. The same builder
		// variable is reused for the user ids.
		if (userIds != null && userIds.Count > 0)
		{
			filesystemIdsStr = new StringBuilder();
			for (int i = 0; i < userIds.Count; i++)
			{
				filesystemIdsStr.Append(userIds[i].ToString());
				if (i != userIds.Count - 1)
				{
					filesystemIdsStr.Append(',');
				}
			}
			log.UserIds = filesystemIdsStr.ToString();
		}

		session.Save(log);
		return log;
	}
}
}
