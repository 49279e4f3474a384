using ValdeRo.Shared.Models;
using System.Collections.Generic;
using System.Linq;

namespace Quaratia.Cloud.Mailer.Templates
{
    /// <summary>
    /// Describes one committed changeset and sorts its entries into the groups the template lists.
    /// Each property filters Entries again on every read. A null Entries array gives empty
    /// sequences instead of throwing.
    /// </summary>
    public struct VersionsPayload : IPayload
    {
        public string ShortcutName { get; set; }
        public int CommitNumber { get; set; }
        public ChangesetEntry[] Entries { get; set; }
        public string HostUrl { get; set; }

        /// <summary>
        /// Page entries are split by operation: Add, Edit and Delete each feed one property. A page
        /// entry with any other operation appears in none of the three.
        /// </summary>
        public IEnumerable<ChangesetEntry> AddedPages => (Entries == null ? Enumerable.Empty<ChangesetEntry>() :
            Entries.Where(x => x.PackageType == PackageType.Page && x.OperationType == OperationType.Add));

        public IEnumerable<ChangesetEntry> ChangedPages => (Entries == null ? Enumerable.Empty<ChangesetEntry>() :
            Entries.Where(x => x.PackageType == PackageType.Page && x.OperationType == OperationType.Edit));

        public IEnumerable<ChangesetEntry> DeletedPages => (Entries == null ? Enumerable.Empty<ChangesetEntry>() :
            Entries.Where(x => x.PackageType == PackageType.Page && x.OperationType == OperationType.Delete));

        /// <summary>
        /// The same split applied to components. For example, entries for one added component and
        /// two deleted components give counts of one and two, while ChangedComponents stays empty.
        /// </summary>
        public IEnumerable<ChangesetEntry> AddedComponents => (Entries == null ? Enumerable.Empty<ChangesetEntry>() :
            Entries.Where(x => x.PackageType == PackageType.Component && x.OperationType == OperationType.Add));

        public IEnumerable<ChangesetEntry> ChangedComponents => (Entries == null ? Enumerable.Empty<ChangesetEntry>() :
            Entries.Where(x => x.PackageType == PackageType.Component && x.OperationType == OperationType.Edit));

        public IEnumerable<ChangesetEntry> DeletedComponents => (Entries == null ? Enumerable.Empty<ChangesetEntry>() :
            Entries.Where(x => x.PackageType == PackageType.Component && x.OperationType == OperationType.Delete));


        /// <summary>
        /// Property entries are not split by operation; every Property entry appears here, whatever
        /// its operation.
        /// </summary>
        public IEnumerable<ChangesetEntry> ChangedProperties => (Entries == null ? Enumerable.Empty<ChangesetEntry>() :
            Entries.Where(x => x.PackageType == PackageType.Property));
    }
}
