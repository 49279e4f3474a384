/*
 * Exercises storage through the static AxStorage facade over a FileStorage, then FileStorage and
 * InMemoryStorage directly, and then the batch retry helper. Before each FileStorage is made,
 * AxConfig is set with a RootStoragePath that points at a new temp folder. The folder checks show
 * that files land under root/container/key. The argument order differs between calls: an upload
 * takes text, container, key; ExistsAsync takes key, container; the download, list and delete
 * calls take container and then key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using ValdeRo.Config;
using ValdeRo.Utility;
using Xunit;

namespace ValdeRoConfig.Tests
{
    public class StorageTests
    {
        [Fact]
        public async Task AxStorageOnFileStorageStoresReadsListsAndDeletes()
        {
            // A new temp folder for each run keeps files left by earlier runs out of the listings.
            var root = Directory.CreateTempSubdirectory("valdero-storage-").FullName;
            AxConfig.Init(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["RootStoragePath"] = root })
                .Build());
            AxStorage.Init(new FileStorage());

            await AxStorage.UploadStringToFileAsync("{\"a\":1}", "content", "proto/data.json");
            await AxStorage.UploadStringToFileAsync("body {}", "content", "proto/css/site.css");

            Assert.True(await AxStorage.ExistsAsync("proto/data.json", "content"));
            Assert.Equal("{\"a\":1}", await AxStorage.DownloadFileToStringAsync("content", "proto/data.json"));
            var (stream, contentType) = await AxStorage.DownloadFileToStreamAsync("content", "proto/css/site.css");
            Assert.Equal("body {}", new StreamReader(stream).ReadToEnd());
            // The content type is expected to follow the .css extension of the key.
            Assert.Equal("text/css", contentType);
            // The list is sorted before comparing because its order is not asserted. Nested keys
            // and direct keys under proto both come back as full keys.
            Assert.Equal(new[] { "proto/css/site.css", "proto/data.json" },
                (await AxStorage.ListAllFilesForPrefixAsync("content", "proto")).Order());

            await AxStorage.DeleteFileAsync("content", "proto/data.json");
            Assert.False(await AxStorage.ExistsAsync("proto/data.json", "content"));
            Assert.Equal(new[] { "proto/css/site.css" }, await AxStorage.ListAllFilesForPrefixAsync("content", "proto"));

            // A key may not lead out of the storage root.
            await Assert.ThrowsAsync<InvalidOperationException>(() => AxStorage.UploadStringToFileAsync("x", "content", "../../outside.txt"));
            // root/content/../../outside.txt resolves to outside.txt in the root's parent folder,
            // which is the place checked here.
            Assert.False(File.Exists(Path.Combine(root, "..", "outside.txt")));

            await AxStorage.DeleteFolderAsync("content", "proto");
            // This shows the on-disk layout: the container folder under the root, then the key's
            // own folders.
            Assert.False(Directory.Exists(Path.Combine(root, "content", "proto")));
        }

        [Fact]
        public async Task FileStorageDownloadCreatesTheTargetFolderOutsideTheRoot()
        {
            // AxConfig is static, so this test sets its own root again instead of depending on
            // what an earlier test left.
            AxConfig.Init(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string> { ["RootStoragePath"] = Directory.CreateTempSubdirectory("valdero-storage-").FullName })
                .Build());
            var storage = new FileStorage();
            await storage.UploadStringToFileAsync("x", "content", "a.txt");

            // The new folder does not exist yet, and it lies outside the storage root.
            var target = Path.Combine(Directory.CreateTempSubdirectory("valdero-target-").FullName, "new", "a.txt");
            await storage.DownloadFileAsync(target, "content", "a.txt", true);
            Assert.Equal("x", File.ReadAllText(target));
        }

        [Fact]
        public async Task InMemoryStorageOverwritesAnExistingKey()
        {
            // InMemoryStorage needs no AxConfig root.
            var storage = new InMemoryStorage();
            await storage.UploadStringToFileAsync("old", "content", "proto/data.json");
            await storage.UploadStringToFileAsync("new", "content", "proto/data.json");
            Assert.Equal("new", await storage.DownloadFileToStringAsync("content", "proto/data.json"));
        }

        [Fact]
        public async Task BatchUploadThrowsWhenAnItemKeepsFailing()
        {
            using var cts = new CancellationTokenSource();
            // Item 2 throws on every attempt, so whatever retries are allowed run out and its
            // IOException reaches the caller. Items 1 and 3 complete.
            await Assert.ThrowsAsync<IOException>(() => Utility.BatchFuncWithRetries(
                i => i == 2 ? throw new IOException("upload failed") : Task.CompletedTask, new[] { 1, 2, 3 }, 2, cts, 1, 10));
        }
    }
}
