/*
 * Checks the file that carries a work list from the parent process to the child. Save writes the
 * page ids and three directory paths, and Load reads them back. A missing file gives a
 * FileNotFoundException whose FileName is the path.
 */
using System;
using System.IO;
using ValdeRo.Generator;
using Xunit;

namespace ValdeRoGenerator.Tests
{
    public class SinglePageProcInfoTests
    {
        [Fact]
        public void WorkListWrittenByTheParentLoadsInTheChild()
        {
            var path = Path.Combine(Directory.CreateTempSubdirectory("valdero-gen-").FullName, "proc.txt");
            var pageIds = new[] { Guid.NewGuid(), Guid.NewGuid() };
            // Longer content already in the file checks that Save replaces the whole file; writing
            // only over its start would leave text behind that breaks Load.
            File.WriteAllText(path, "an earlier, longer work list that must not survive");

            new SinglePageProcInfo(pageIds, "sources", "output", "cache").Save(path);
            var loaded = SinglePageProcInfo.Load(path);

            Assert.Equal(pageIds, loaded.PageIds);
            Assert.Equal("sources", loaded.SourcesDirectory);
            Assert.Equal("output", loaded.OutputDirectory);
            Assert.Equal("cache", loaded.CacheDirectory);
        }

        [Fact]
        public void MissingWorkListThrows()
        {
            // A random file name in the temp folder makes sure the file does not exist.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            Assert.Equal(path, Assert.Throws<FileNotFoundException>(() => SinglePageProcInfo.Load(path)).FileName);
        }
    }
}
