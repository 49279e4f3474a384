/*
 * Checks how a single-page bundle's storage keys are built and how its folder index is read. The
 * info key is made from a prefix and a page id, and the page id can be parsed back from both the
 * info key and the data key. GetFilePositions walks the nested index and appends each file's
 * joined path with its (position, length) to a list the caller owns. Root files come first, then
 * each folder's files before its subfolders.
 */
using System;
using System.Collections.Generic;
using ValdeRo.Model.NH;
using Xunit;

namespace ValdeRoGenerator.Tests
{
    /// <summary>
    /// A page bundle's keys and its folder index (bundleinfo.binf) as the generator writes them.
    /// </summary>
    public class BundleIndexTests
    {
        [Fact]
        public void IndexGivesEachFilesPathAndByteRange()
        {
            var pageId = Guid.NewGuid();
            var infoKey = GenFunctions.GetSinglePageBundleInfoPath("ab/cd/ef/proto/proto", pageId);
            // The page id is written in "N" format, which is 32 hex digits with no hyphens,
            // between the prefix and the file name.
            Assert.Equal($"ab/cd/ef/proto/proto/{pageId:N}/bundleinfo.binf", infoKey);
            Assert.Equal(pageId, GenFunctions.GetSinglePageIdFromPath(infoKey));
            Assert.Equal(pageId, GenFunctions.GetSinglePageIdFromPath(GenFunctions.GetSinglePageBundleDataPath("ab/cd/ef/proto/proto", pageId)));

            // The byte ranges are back to back in one data blob: 0 + 120 = 120 is where logo.png
            // starts, and 120 + 30 = 150 is where a.svg starts.
            var index = GenFunctions.GetFiles("{\"Name\":\"\",\"FileItems\":[{\"Name\":\"home.html.processed\",\"Position\":0,\"Length\":120}]," +
                "\"FolderItems\":[{\"Name\":\"images\",\"FileItems\":[{\"Name\":\"logo.png\",\"Position\":120,\"Length\":30}]," +
                "\"FolderItems\":[{\"Name\":\"icons\",\"FileItems\":[{\"Name\":\"a.svg\",\"Position\":150,\"Length\":5}]}]}]}");
            var positions = new List<(string, (long, long))>();
            // An empty root gives paths relative to the bundle.
            GenFunctions.GetFilePositions(index, "", positions);

            Assert.Equal(new List<(string, (long, long))>
            {
                ("home.html.processed", (0, 120)),
                ("images/logo.png", (120, 30)),
                ("images/icons/a.svg", (150, 5)),
            }, positions);

            // GetFilePositions appends and does not replace, so the list has to be emptied before
            // it is reused.
            positions.Clear();
            // A non-empty root is joined to every path with '/'.
            GenFunctions.GetFilePositions(index, "bucket/page", positions);
            Assert.Equal("bucket/page/images/icons/a.svg", positions[2].Item1);
        }
    }
}
