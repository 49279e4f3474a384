/*
 * Tests how a serialized changeset reads back as display text, and how old free-text messages are
 * checked against its entries. One shared changeset drives most cases: an added page, an edited
 * component and a deleted property.
 */
using System;
using Quaratia.Cloud.Shared.Utils;
using ValdeRo.Shared.Models;
using Xunit;

namespace ValdeRoSharedModels.Tests
{
    public class ChangesetTests
    {
        /// <summary>
        /// Holds one entry for each operation, so the expected text shows the New, Changed and
        /// Deleted prefixes together.
        /// </summary>
        private static readonly Changeset _Changeset = new Changeset
        {
            Message = "Release 2",
            Entries =
            [
                new ChangesetEntry { PackageType = PackageType.Page, PackageName = "Home", OperationType = OperationType.Add },
                new ChangesetEntry { PackageType = PackageType.Component, PackageName = "Header", OperationType = OperationType.Edit },
                new ChangesetEntry { PackageType = PackageType.Property, PackageName = "Color", OperationType = OperationType.Delete },
            ]
        };

        [Fact]
        public void StoredChangesetReadsAsOneLinePerEntry()
        {
            var nl = Environment.NewLine;
            // The message comes first, then one line per entry in list order. Every line ends with
            // the platform newline, including the last.
            Assert.Equal($"Release 2{nl}New Page: Home{nl}Changed Component: Header{nl}Deleted Property: Color{nl}",
                _Changeset.Serialize().GetChangesetString());
            // An old-style plain message and the JSON literal null are not changesets.
            Assert.Null("Added page (Page)".GetChangesetString());
            Assert.Null("null".GetChangesetString());
        }

        [Fact]
        public void StoredChangesetWithoutEntriesReadsAsItsMessage()
        {
            // Serialize leaves null Entries out of the stored JSON.
            Assert.Equal("Release 3" + Environment.NewLine, new Changeset { Message = "Release 3" }.Serialize().GetChangesetString());
        }

        [Fact]
        public void OldMessageMarkersNeedEntriesOfThatType()
        {
            // A null message counts as valid. So does a message whose markers each have an entry
            // of that type.
            Assert.True(_Changeset.IsValid(null));
            Assert.True(_Changeset.IsValid("Home (Page), Header (Component), Color (Property)"));
            var pagesOnly = new Changeset { Entries = [_Changeset.Entries[0]] };
            // The message names a Component, but the only entry is a page, so it is refused.
            Assert.False(pagesOnly.IsValid("Home (Page), Header (Component)"));
            // A bare type marker fails on a changeset with no entries at all.
            Assert.False(new Changeset().IsValid("(Property)"));
        }
    }
}
