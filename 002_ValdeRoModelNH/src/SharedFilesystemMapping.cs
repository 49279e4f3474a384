/*
 * Persisted invitation that shares one filesystem with one user, recording the sender, message,
 * viewer-only flag and an Accepted state, plus static queries and writes over a session. New
 * mappings are saved with Accepted null. Queries treat null as open and true as accepted, and a
 * false value matches neither the open nor the accepted lists. Several queries can leave out
 * shares whose user is deactivated by filtering DeactivatedOn in the database, then drop users
 * flagged by IsManuallyDeleted in memory after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NHibernate;
using NHibernate.Linq;

using IsolationLevel = System.Data.IsolationLevel;

namespace ValdeRo.Model.NH
{
    public class SharedFilesystemMapping : IdObject
    {
        public virtual User User {get;set;}
        public virtual Filesystem Filesystem{ get; set; }
        public virtual string InviteMessage { get; set; }
        /// <summary>
        /// Null means the invitation is still open and true means accepted; the organization query
        /// returns both.
        /// </summary>
        public virtual bool? Accepted { get; set; }
        /// <summary>
        /// Viewer access only allows you to view projects, cannot
        /// set projects to private - duplicate as well as create new.
        /// </summary>
        public virtual bool Viewer { get; set; }
        public virtual User Sender { get; set; }

        public static IList<SharedFilesystemMapping> GetMappingsForFilesystem(Filesystem filesystem, ISession session, bool includeDeactivated = true)
        {
            // Query seems to be requiring the thorough .List call during assignment for proper in-memory-state management
            // Think deferred execution/IQueryOver/IList operating against DB/NHib session
            var uncheckedSharedFilesysMappings = session.QueryOver<SharedFilesystemMapping>()
                                                        .Where(fsMapping => fsMapping.Filesystem == filesystem);
			IList<SharedFilesystemMapping> fsMappings;
			// The User is joined only when deactivated users are excluded, so DeactivatedOn can be
			// filtered in SQL.
			if (!includeDeactivated)
			{
				User user = null;
				uncheckedSharedFilesysMappings = uncheckedSharedFilesysMappings
					.JoinAlias(fsMapping => fsMapping.User, () => user)
					.Where(() => user.DeactivatedOn == null);
			}

			fsMappings = uncheckedSharedFilesysMappings.List();

			// The manual-deletion check runs on the loaded rows and touches each mapping's User;
			// with includeDeactivated true the list is returned unfiltered.
			return includeDeactivated ? fsMappings : fsMappings.Where(x => !x.User.IsManuallyDeleted()).ToList();
        }

        public static IList<SharedFilesystemMapping> GetSharedFilesystemMappingsForOrganization(Guid organizationId, ISession session)
        {
            User user = null;
            Filesystem filesystem = null;
            var uncheckedSharedFilesysMappings = session.QueryOver<SharedFilesystemMapping>()
                                                        .JoinAlias(fsMapping => fsMapping.User, () => user)
                                                        .JoinAlias(fsMapping => fsMapping.Filesystem, () => filesystem)
                                                        .Where(sharedMapping => filesystem.SubInstanceIdColumn == organizationId && (sharedMapping.Accepted == null || sharedMapping.Accepted == true))
                                                        .List();

            return uncheckedSharedFilesysMappings.Where(x => !x.User.IsManuallyDeleted()).ToList();
        }
		
        public static IList<SharedFilesystemMapping> GetMappingsForFilesystems(IList<Filesystem> filesystemList, ISession session, bool includeDeactivated = true)
        {
            // Reduces the filesystems to distinct ids and reuses the id-based overload.
            return GetMappingsForFilesystems(filesystemList.Select(x => x.Id).Distinct(), session, includeDeactivated);
        }

        public static IList<SharedFilesystemMapping> GetMappingsForFilesystems(IEnumerable<Guid> filesystemsIds, ISession session, bool includeDeactivated = true)
        {
            // The ids are materialized once for the IN restriction; filtering then works as in
            // GetMappingsForFilesystem.
            var ids = filesystemsIds.ToList();			
			var uncheckedSharedFilesysMappings = session.QueryOver<SharedFilesystemMapping>()
                                        .AndRestrictionOn(sfm => sfm.Filesystem.Id).IsIn(ids);
			IList<SharedFilesystemMapping> fsMappings;
			if (!includeDeactivated)
			{
				User user = null;
				uncheckedSharedFilesysMappings = uncheckedSharedFilesysMappings
					.JoinAlias(fsMapping => fsMapping.User, () => user)
					.Where(() => user.DeactivatedOn == null);
			}

			fsMappings = uncheckedSharedFilesysMappings.List();

			return includeDeactivated ? fsMappings : fsMappings.Where(x => !x.User.IsManuallyDeleted()).ToList();
        }

        public static IList<SharedFilesystemMapping> GetOpenUserSharedFilesystems(User user, ISession session) => session.QueryOver<SharedFilesystemMapping>().Where(filesysMapping => filesysMapping.User == user && filesysMapping.Accepted == null).List();

        public static IList<SharedFilesystemMapping> GetAcceptedUserSharedFilesystems(User user, ISession session) => session.QueryOver<SharedFilesystemMapping>().Where(filesysMapping => filesysMapping.User == user && filesysMapping.Accepted == true).List();

        /// <summary>
        /// More than one mapping for the same user and filesystem makes SingleOrDefault throw; none
        /// gives null.
        /// </summary>
        public static SharedFilesystemMapping GetFromUserAndFilesystem(User user, Filesystem filesystem, ISession session) =>
            session.QueryOver<SharedFilesystemMapping>()
                .Where(fsMapping => fsMapping.User == user && fsMapping.Filesystem == filesystem)
                .SingleOrDefault();

		public static SharedFilesystemMapping CreateMapping(User sharedUser, Filesystem fsToShare, User sender, string inviteMessage, bool viewerOnly, ISession session)
        {
            // Sharing with the filesystem's own user creates nothing and returns null, so callers
            // must handle a null result.
            if (fsToShare.User == sharedUser) // we can not share a filesystem with ourself, but if we try to we'll just return null
                return null;

            var mapping = new SharedFilesystemMapping
            {
                User = sharedUser,
                Filesystem = fsToShare,
                InviteMessage = inviteMessage,
                Viewer = viewerOnly,
                Sender = sender,
                Accepted = null
            };
            // Saved with Accepted null, so it shows up in GetOpenUserSharedFilesystems for the
            // invited user.
            session.Save(mapping);
            return mapping;
        }

        public static int DeleteSharedFilesystemMappingsByGuids(List<Guid> sharedFsMappingsToDeleteIds, ISession session)
        {
            // Runs as one DELETE in the database and returns the number of rows removed, without
            // loading the mappings into the session.
            return session.Query<SharedFilesystemMapping>()
                .Where(sharedFsMapping => sharedFsMappingsToDeleteIds.Contains(sharedFsMapping.Id))
                .Delete();
        }
    }
}
