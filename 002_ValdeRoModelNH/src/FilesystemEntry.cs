/*
 * Defines the mapped entity that places a ShortcutKey in a FilesystemFolder under a display name,
 * plus static NHibernate QueryOver helpers that read such entries. Every lookup by folder,
 * filesystem or user restricts to the File type. When deleted entries are excluded, each lookup
 * inner-joins the target shortcut and keeps only rows whose DeletedOn is null. The count helpers
 * either count those lists or run a row count. CreateEntry rejects a name that matches an existing
 * one in the folder when case is ignored, and GetNextEntryName finds a free name by adding or
 * raising a " (n)" suffix.
 */
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;


namespace ValdeRo.Model.NH
{
    public class FilesystemEntry : IdObject
    {

        #region enums
        public enum Type
        {
            /// <summary>
            /// File is the only member, and most queries below filter on it, so only rows stored
            /// with value 0 are returned.
            /// </summary>
            File = 0
        }
        #endregion enums

        #region Const
        public const int MAX_ENTRY_NAME_LENGTH = 248;
        #endregion Const

        #region Members
        public virtual FilesystemFolder FilesystemFolder { get; set; }
        public virtual string Name { get; set; }
        public virtual Type EntryType { get; set; }  
        public virtual ShortcutKey TargetShortcut { get; set; }
        #endregion Members

        #region Statics

        /// <summary>
        /// Wraps the single folder in a list so that folder and multi-folder lookups share one
        /// query path.
        /// </summary>
        public static IList<FilesystemEntry> GetEntriesForFolder(FilesystemFolder fsFolder, bool orderByDateOrByName, bool includeDeleted, ISession session)
        {
            return GetEntriesForFolders(new List<FilesystemFolder>() { fsFolder }, orderByDateOrByName, includeDeleted, session);
        }

        /// <summary>
        /// The query result is sorted in memory. When orderByDateOrByName is false, entries are
        /// sorted by Name ascending. When it is true, they are sorted newest first by the
        /// shortcut's ModifiedOn, falling back to CreatedOn when it has never been modified.
        /// </summary>
        public static IList<FilesystemEntry> GetEntriesForFolders(List<FilesystemFolder> fsFolders, bool orderByDateOrByName, bool includeDeleted, ISession session)
        {
            IList<FilesystemEntry> entries = GetFileEntriesForFolders(fsFolders, includeDeleted, session);

            if (!orderByDateOrByName)
            {
                entries = entries.OrderBy(entry => entry.Name).ToList();
            }
            else
            {
                entries = entries.OrderByDescending(entry => (entry.TargetShortcut.ModifiedOn ?? entry.TargetShortcut.CreatedOn)).ToList();
            }

            return entries;
        }

        public static IList<FilesystemEntry> GetFileEntriesForFolders(List<FilesystemFolder> fsFolders, bool includeDeleted, ISession session)
        {

            // IsIn on the folder association compares folder identifiers, so any number of folders
            // are matched in one round trip.
            IQueryOver<FilesystemEntry, FilesystemEntry> query = session.QueryOver<FilesystemEntry>()

                .Where(fsEntry => fsEntry.EntryType == Type.File)

                .WhereRestrictionOn(fsEntry => fsEntry.FilesystemFolder).IsIn(fsFolders);

            if (!includeDeleted)
            {
                ShortcutKey shortcutKey = null;
                // JoinAlias is an inner join by default, so besides the DeletedOn filter this also
                // drops entries that have no target shortcut.
                query = query.JoinAlias(entry => entry.TargetShortcut, () => shortcutKey);
                query = query.Where(() => shortcutKey.DeletedOn == (DateTime?)null);
            }

            IList<FilesystemEntry> list = query.List();

            return list;
        }

        public static IList<FilesystemEntry> GetFileEntriesForFilesystem(Filesystem filesystem, bool includeDeleted, ISession session)
        {
            

            IQueryOver<FilesystemEntry, FilesystemEntry> query = session.QueryOver<FilesystemEntry>()

                .Where(fsEntry => fsEntry.EntryType == Type.File);

            if (!includeDeleted)
            {
                ShortcutKey shortcutKey = null;
                query = query.JoinAlias(fsEntry => fsEntry.TargetShortcut, () => shortcutKey);
                query = query.Where(() => shortcutKey.DeletedOn == (DateTime?)null);
            }

            // The folder join is added after the optional deleted filter because JoinQueryOver
            // switches the query root to the folder. Later Where calls then apply to the folder,
            // not to the entry.
            IList<FilesystemEntry> list = query.JoinQueryOver(fsEntry => fsEntry.FilesystemFolder)

                .Where(fsFolder => fsFolder.Filesystem == filesystem)

                .List();

            return list;
        }

        /// <summary>
        /// Returns target shortcuts grouped by the filesystem that owns each entry's folder. A
        /// filesystem with no matching entries gets no key at all, rather than an empty list.
        /// </summary>
        public static Dictionary<Filesystem, List<ShortcutKey>> GetFileEntriesForFilesystem(List<Guid> filesystemIds, bool includeDeleted, ISession session)
        {
            
            IQueryOver<FilesystemEntry, FilesystemEntry> query = session.QueryOver<FilesystemEntry>()

                .Where(fsEntry => fsEntry.EntryType == Type.File);

            if (!includeDeleted)
            {
                ShortcutKey shortcutKey = null;
                query = query.JoinAlias(fsEntry => fsEntry.TargetShortcut, () => shortcutKey);
                query = query.Where(() => shortcutKey.DeletedOn == (DateTime?)null);
            }

            IList<FilesystemEntry> list = query.JoinQueryOver(fsEntry => fsEntry.FilesystemFolder)
                .Where(fsFolder => fsFolder.Filesystem.Id.IsIn(filesystemIds))                
                .List();

            // Grouping by the Filesystem object works because, within one session, NHibernate's
            // identity map returns one instance per row. For example, three entries in two folders
            // of filesystem A yield one key A with three shortcuts.
            Dictionary<Filesystem, List<ShortcutKey>> retDict = list.GroupBy(
                                                                    fsEntry => fsEntry.FilesystemFolder.Filesystem,
                                                                    fsEntry => fsEntry.TargetShortcut
                                                                )
                                                                .ToDictionary(group => group.Key, group => group.ToList()); ;
            return retDict;
        }

        public static IList<FilesystemEntry> GetFileEntriesForUser(User user, Guid subInstanceId, bool includeSharedFromOther, bool includeDeleted, ISession session)
        {
            List<FilesystemEntry> entries = new List<FilesystemEntry>();

            // The owned entries come from this query, and shared ones are added by separate
            // queries per filesystem, so the result is a concatenation of several lists.
            IQueryOver<FilesystemEntry, FilesystemEntry> query = session.QueryOver<FilesystemEntry>()

                .Where(fsEntry => fsEntry.EntryType == Type.File);

            if (!includeDeleted)
            {
                ShortcutKey shortcutKey = null;
                query = query.JoinAlias(fsEntry => fsEntry.TargetShortcut, () => shortcutKey);
                query = query.Where(() => shortcutKey.DeletedOn == (DateTime?)null);
            }
            

            // get the entries for which the owner is this user
            entries.AddRange(query.JoinQueryOver(fsEntry => fsEntry.FilesystemFolder)
                    .JoinQueryOver(fsFolder => fsFolder.Filesystem)
                        .Where(fs => fs.User == user).List()
                    );

            if (includeSharedFromOther)
            {
                IEnumerable<Filesystem> filesystems;

                // sub instance admins can access everything in their subinstance
                User.UserType userType = user.GetType(subInstanceId);

                // The role is read for the given sub-instance. Admin-like roles get every
                // sub-instance filesystem not owned by the user, which avoids adding the owned
                // entries a second time. All other users get only filesystems from accepted
                // shares.
                if (user.IsSubInstanceUser && (userType == User.UserType.SubInstanceAdmin
                                                || userType == User.UserType.SubInstanceSuperAdmin
                                                || userType == User.UserType.SubInstanceTechnicalAdmin))
                {
                    filesystems = Filesystem.GetAllSubInstanceFilesystems(subInstanceId, false, session).Where(fs => fs.User != user);
                }
                else
                {
                    // find the filesystems for the shares that this user can access
                    filesystems = SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(user, session).Select(sfm => sfm.Filesystem);
                }                

                foreach (Filesystem fs in filesystems)
                {
                    // Each shared filesystem costs one further query, and the deleted filter is
                    // passed through so that owned and shared entries follow the same rule.
                    entries.AddRange(GetFileEntriesForFilesystem(fs, includeDeleted, session));
                }                
            }

            return entries;
        }

        /// <summary>
        /// Counts by loading the full entry list rather than running a row count in the database.
        /// </summary>
        public static int GetNumberOfFileEntriesForUser(User user, Guid subInstanceId, bool includeSharedFromOther, bool includeDeleted, ISession session)
        {
            return GetFileEntriesForUser(user, subInstanceId, includeSharedFromOther, includeDeleted, session).Count;
        }

        public static int GetNumberOfFileEntriesForFilesystem(Filesystem filesystem, bool includeDeleted, ISession session)
        {
            return GetFileEntriesForFilesystem(filesystem, includeDeleted, session).Count;
        }

        /// <summary>
        /// The folder's own entries are counted with RowCount. Each subfolder returned by
        /// GetAllSubfolders is counted by a recursive call with includeSubfolders false, so only
        /// its direct entries are counted. For example, 2 direct entries plus subfolders holding 3
        /// and 1 gives 6.
        /// </summary>
        public static int GetNumberOfFileEntriesForFolder(FilesystemFolder fsFolder, bool includeSubfolders, bool includeDeleted, ISession session)
        {
            IQueryOver<FilesystemEntry, FilesystemEntry> query = session.QueryOver<FilesystemEntry>()

                .Where(fsEntry => fsEntry.EntryType == Type.File
                                    && fsEntry.FilesystemFolder == fsFolder);

            int count = 0;

            if (includeSubfolders)
            {
                foreach ( FilesystemFolder subfolder in FilesystemFolder.GetAllSubfolders(fsFolder, includeDeleted, session))
                {
                    count += GetNumberOfFileEntriesForFolder(subfolder, false, includeDeleted, session);
                }
            }

            if (!includeDeleted)
            {
                ShortcutKey shortcutKey = null;
                query = query.JoinAlias(fsEntry => fsEntry.TargetShortcut, () => shortcutKey);
                query = query.Where(() => shortcutKey.DeletedOn == (DateTime?)null);
            }

            return count + query.RowCount();
        }

        /// <summary>
        /// SingleOrDefault returns null when no file entry points at the shortcut and throws when
        /// more than one does.
        /// </summary>
        public static FilesystemEntry GetFromTargetShortcut(ShortcutKey targetShortcut, ISession session)
        {
            FilesystemEntry entry = session.QueryOver<FilesystemEntry>()

                .Where(fsEntry => fsEntry.TargetShortcut == targetShortcut
                                    && fsEntry.EntryType == Type.File)

                .SingleOrDefault();


            return entry;
        }

        /// <summary>
        /// Unlike the other lookups, this one neither filters on EntryType nor excludes deleted
        /// shortcuts.
        /// </summary>
        public static IList<FilesystemEntry> GetFromTargetShortcuts(IList<ShortcutKey> targetShortcuts, ISession session)
        {
            IList<FilesystemEntry> list = session.QueryOver<FilesystemEntry>()

                .WhereRestrictionOn(fse => fse.TargetShortcut).IsIn(targetShortcuts.ToList())

                .List();


            return list;
        }

        /// <summary>
        /// Returns null instead of throwing when the name is taken. Save only attaches the new
        /// entry to the session, so it is written when the session flushes.
        /// </summary>
        public static FilesystemEntry CreateEntry(FilesystemFolder fsFolder, ShortcutKey shortcutKey, ISession session)
        {
            if (!VerifyNewEntryName(fsFolder, shortcutKey.Name, session))
            {
                return null;
            }

            FilesystemEntry filesystemEntry = new FilesystemEntry()
            {
                FilesystemFolder = fsFolder,
                EntryType = Type.File,
                Name = shortcutKey.Name,
                TargetShortcut = shortcutKey
            };

            session.Save(filesystemEntry);
            
            return filesystemEntry;
        }

        public static bool VerifyNewEntryName(FilesystemFolder fsFolder, string newName, ISession session)
        {
            // Passing includeDeleted false means entries whose shortcut is marked deleted do not
            // block a name.
            IList<FilesystemEntry> entries = GetEntriesForFolder(fsFolder, false, false, session);
            string newNameLower = newName.ToLowerInvariant();
            // Both sides are lowered with the invariant culture, so "Report" and "REPORT" count as
            // duplicates.
            if (entries.Count(entry => entry.Name.ToLowerInvariant() == newNameLower) != 0)
            {
                // duplicate name exists
                return false;
            }

            return true;
        }

        #endregion Statics

        #region Interface



        public virtual void Move(FilesystemFolder newFolder)
        {
            // Only the folder reference is reassigned, and the change is persisted with the entity
            // when the session flushes.
            FilesystemFolder = newFolder;
        }

        /// <summary>
        /// Gets the next calculated name for a brand new file in the folder
        /// </summary>
        public static string GetNextNewEntryName(FilesystemFolder fsFolder, FileType fileType, ISession session)
        {
            // Picks one of three base names depending on whether ShortcutFunctions.Expo or
            // ShortcutFunctions.Disko holds for the type. GetNextEntryName then returns either
            // that base name or a suffixed one.
            string newFilename = ShortcutFunctions.Expo(fileType)
                        ? "Untitled Clickthrough"
                        : (ShortcutFunctions.Disko(fileType)
                            ? "Untitled Spec"
                            : "Untitled RP Prototype");

            return GetNextEntryName(fsFolder, newFilename, session);
        }

        /// <summary>
        /// Gets the next available file name in the folder based on the initial file name
        /// </summary>
        public static string GetNextEntryName(FilesystemFolder fsFolder, string initialFileName, ISession session)
        {
            // Uses the same non-deleted, case-insensitive view of the folder as
            // VerifyNewEntryName, so a name produced here passes that check.
            IList<FilesystemEntry> entries = GetEntriesForFolder(fsFolder, false, false, session);

            if (!entries.Any(fe => fe.Name.Equals(initialFileName, StringComparison.InvariantCultureIgnoreCase)))
            {
                return initialFileName;
            }

            (string fileName, int filenameIndex) = GetNameAndIndex(initialFileName);
            
            // A name without a numeric suffix starts at 1. For example, if "Plan" is taken, the
            // loop tries "Plan (1)", then "Plan (2)". If the initial name is a taken "Plan (4)",
            // the loop starts at "Plan (4)" itself and moves on to "Plan (5)".
            if (filenameIndex == -1)
            {
                filenameIndex = 1;
            }

            do
            {
                // The parsed base name has its trailing spaces removed, so exactly one space goes
                // before the parenthesis.
                string newFileName = $"{fileName} ({filenameIndex})";

                if (!entries.Any(fe=>fe.Name.Equals(newFileName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return newFileName;
                }

                filenameIndex++;
            }
            while (filenameIndex != Int32.MaxValue); // shouldn't ever get anywhere close to this, but just in case

            throw new Exception("Could not generate new file name.");
        }

        /// <summary>
        /// Splits a trailing "(number)" off the name and returns the base name and the number. It
        /// returns the original name and -1 when there is no such suffix.
        /// </summary>
        private static (string, int) GetNameAndIndex(string originalFileName)
        {
            if (String.IsNullOrEmpty(originalFileName))
            {
                return (originalFileName, -1);
            }

            if (!originalFileName.Trim().EndsWith(")", StringComparison.InvariantCultureIgnoreCase))
            {
                return (originalFileName, -1);
            }

            // The last "(" is used so that earlier parentheses stay in the base name. For example,
            // "A (b) (3)" splits into "A (b)" and 3.
            int parenOpenIndex = originalFileName.LastIndexOf("(", StringComparison.InvariantCultureIgnoreCase);

            if (parenOpenIndex == -1)
            {
                return (originalFileName, -1);
            }

            int startOfNumber = parenOpenIndex + 1;
            // The number runs from just after the last "(" up to the last ")". For "Plan (7)",
            // startOfNumber is 6 and the ")" is at 7, so the length is 1 and the text parsed is
            // "7".
            int lengthOfNumber = originalFileName.LastIndexOf(")", StringComparison.InvariantCultureIgnoreCase) - startOfNumber;

            if (Int32.TryParse(originalFileName.Substring(startOfNumber, lengthOfNumber), out int fileIndex))
            {
                return (originalFileName.Substring(0, parenOpenIndex).TrimEnd(), fileIndex);
            }
            else
            {
                // For a non-numeric suffix such as "Plan (x)", the whole name is treated as the
                // base name, so the caller tries "Plan (x) (1)".
                return (originalFileName, -1);
            }
        }


        #endregion Interface
    }
}
