/*
 * Runs one generator process. It parses the arguments and sets up logging, configuration, storage
 * and Redis in that order. Then it either generates a shortcut mapping's prototype or, as a child
 * of a parallel generation, renders its share of pages. Both paths share PrototypeGenerator's
 * static CacheDirectory and PagesGeneratorExceptions, and any recorded page exception gives a
 * failing status. Only Success prints the success line to standard output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Config.Utils.Compression;
using ValdeRo.Model.NH;
using ValdeRo.Utility;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using ISession = NHibernate.ISession;

namespace ValdeRo.Generator
{
    /// <summary>
    /// The generator program. The exit code is the GeneratorStatus of the run (0 for success), which
    /// the parallel generation reads from its child processes.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // Parse throws on a missing target or a malformed value before logging starts, and
            // nothing here catches it.
            var arguments = GeneratorArguments.Parse(args);
            Log.Initialize("ValdeRo.Generator");

            // The "Name=value" arguments (AllowSinglePageGenerator=...) are settings; the rest come
            // from the web site's settings files and database (AxConfig.Init for other programs).
            var configuration = new ConfigurationBuilder().AddCommandLine(args).Build();
            if (!AxConfig.Init(configuration, false))
            {
                return (int)GeneratorStatus.Error;
            }
            // GetStorageProvider reads AxConfig.Current, so it must follow a successful Init.
            AxStorage.Init(GetStorageProvider());
            await PrototypeGenerator.InitializeRedis();

            var status = arguments.IsSinglePageProcess ? await GenerateSinglePages(arguments) : await Generate(arguments);
            if (status == GeneratorStatus.Success)
            {
                Console.WriteLine(GeneratorProcessUtil.GENERATOR_SUCCESS_RESPONSE);
            }
            return (int)status;
        }

        /// <summary>
        /// Generates the prototype of the shortcut mapping: the project's metadata, one page or all
        /// pages when single pages are generated on demand, else the whole prototype; then uploads
        /// what is left in the output folder and records the outcome on the prototype.
        /// </summary>
        private static async Task<GeneratorStatus> Generate(GeneratorArguments arguments)
        {
            using var session = Db.CreateSession();
            var mapping = ShortcutMapping.GetFromGuid(arguments.ShortcutMappingId, session);
            var shortcut = mapping.ShortcutKey;
            var prototype = mapping.Prototype;
            // When the shortcut now points at another prototype, the mapping is stale, and the run
            // stops before the generation status is touched.
            if (shortcut.TargetPrototype.Id != prototype.Id)
            {
                return GeneratorStatus.Outdated;
            }
            // A true result means the prototype is already being generated, and this run returns
            // without changing that state. Runs that pass this check clear it with
            // SetPrototypeGenerationStatus at the end.
            if (await PrototypeGenerator.GetSetPrototypeGenerationStatus(prototype))
            {
                return GeneratorStatus.AlreadyGenerating;
            }

            // The folder name carries this process's id. For example, process 1234 with shortcut
            // "abc" works in "1234-gen-abc" under GeneratorTempOutput and writes into its "output"
            // subfolder.
            var genTempDir = Path.Combine(AxConfig.Current.GeneratorTempOutput, $"{PrototypeGenerator.GetProcessId()}-gen-{shortcut.Shortcut}");
            var outputDir = Path.Combine(genTempDir, "output");
            // This cache folder is shared by runs under the same temp root; a child process takes
            // its cache folder from its info file instead.
            PrototypeGenerator.CacheDirectory = Path.Combine(AxConfig.Current.GeneratorTempOutput, "cache");
            GeneratorStatus status;
            try
            {
                // Saved before generating: the child processes and the web server read them.
                prototype.BasicLinks = arguments.BasicLinks;
                prototype.ResourceDirVersion = AxConfig.Current.ResourcesDirVersion;
                // Single-page generation wins when both settings are on; with neither, the legacy
                // type is stored.
                prototype.GenType = AxConfig.Current.AllowSinglePageGenerator ? Prototype.GenerationType.SinglePage
                    : AxConfig.Current.AllowBundleGenerator ? Prototype.GenerationType.BundleGen : Prototype.GenerationType.Legacy;
                Commit(session);

                // Only a revision of 0 or more loads a team manifest; with RevNum at -1 the
                // sources are one file.
                var teamManifest = arguments.RevNum >= 0 ? await GetTeamManifest(shortcut, arguments.RevNum) : null;
                var (rpFile, repoDir) = GetSourcePaths(genTempDir, prototype, teamManifest);
                await DownloadSources(shortcut, prototype, teamManifest, rpFile, repoDir);

                var useCompression = CompressionUtils.UseCompression(prototype.ResourceDirVersion);
                // With no earlier manifest, a new one is used and then saved into the output
                // folder after generation.
                var genManifest = await GenerationManifestExtensions.GetLastManifestAsync(shortcut) ?? new GenerationManifest();
                if (prototype.GenType != Prototype.GenerationType.SinglePage)
                {
                    await PrototypeGenerator.GenerateAsync(rpFile, repoDir, outputDir, genTempDir, shortcut, prototype, arguments.CustomLogin, arguments.BasicLinks,
                        shortcut.User.IsQuaratiaAccount(), false, teamManifest, genManifest, arguments.ForceFullRegen, AxConfig.Current.AllowBundleGenerator,
                        AxConfig.Current.AllowLegacyGenerator, useCompression, false, shortcut.User);
                }
                else if (arguments.SinglePageId != null)
                {
                    // The single-page branches go by precedence: a requested page comes before
                    // ForceFullRegen, and with neither only the project metadata is written.
                    await PrototypeGenerator.DoParallelGeneration(rpFile, shortcut, prototype, new List<Guid> { arguments.SinglePageId.Value }, repoDir, outputDir, genTempDir,
                        arguments.BasicLinks, false, false, useCompression, shortcut.User, null, teamManifest);
                    prototype.SinglePageGenProgress = Prototype.SinglePageGenerationProgress.PartiallyGenerated;
                }
                else if (arguments.ForceFullRegen)
                {
                    await PrototypeGenerator.DoParallelGeneration(rpFile, shortcut, prototype, new List<Guid>(), repoDir, outputDir, genTempDir,
                        arguments.BasicLinks, false, true, useCompression, shortcut.User, genManifest, teamManifest);
                    prototype.SinglePageGenProgress = Prototype.SinglePageGenerationProgress.FullyGenerated;
                }
                else
                {
                    await PrototypeGenerator.GenerateProjectMetadata(shortcut, repoDir, outputDir, rpFile, prototype, null, shortcut.User, teamManifest);
                    prototype.SinglePageGenProgress = Prototype.SinglePageGenerationProgress.MetadataOnly;
                }

                genManifest.SaveManifest(outputDir, prototype, arguments.RevNum);
                await PrototypeGenerator.Process(outputDir, prototype.S3ResourcePrefix, useCompression, false, true);
                prototype.GenerationTimestamp = DateTime.UtcNow;
                // Page exceptions collected during generation do not throw; the timestamp is still
                // set, but the status becomes SubprocessFailed.
                status = PrototypeGenerator.PagesGeneratorExceptions.IsEmpty ? GeneratorStatus.Success : GeneratorStatus.SubprocessFailed;
            }
            catch (Exception e) when (e.Message == PrototypeGenerator.NEWER_PROTO_EXCEP_MESSAGE)
            {
                // The newer-prototype case is matched by message text only and records no failure
                // timestamp.
                status = GeneratorStatus.Outdated;
            }
            catch (Exception e)
            {
                Log.Error($"Generation of {shortcut.Shortcut} failed", e);
                prototype.GenerationFailedTimestamp = DateTime.UtcNow;
                status = GeneratorStatus.Error;
            }
            // These steps run after every outcome caught above: the commit saves the progress and
            // timestamps set earlier, then the generation status is cleared and the temp folder
            // removed.
            Commit(session);
            await PrototypeGenerator.SetPrototypeGenerationStatus(prototype, false);
            PrototypeGenerator.RemoveGeneratorTempFolder(genTempDir, arguments.RevNum);
            return status;
        }

        /// <summary>
        /// A child process of a parallel generation: renders the pages of its work-list file, from
        /// the sources its parent downloaded.
        /// </summary>
        private static async Task<GeneratorStatus> GenerateSinglePages(GeneratorArguments arguments)
        {
            var infoDir = Path.Combine(AxConfig.Current.GeneratorTempOutput, $"{arguments.ParentProcId}-gen-info-single-page-{arguments.Shortcut}");
            if (arguments.RevNum >= 0)
            {
                // For example, parent 1234, shortcut "abc", revision 7 and singleproc "p2" read
                // "1234-gen-info-single-page-abc/7/p2.txt" under GeneratorTempOutput.
                infoDir = Path.Combine(infoDir, arguments.RevNum.ToString());
            }
            var info = SinglePageProcInfo.Load(Path.Combine(infoDir, arguments.SingleProcName + ".txt"));
            // Set before any generation, so this child uses the cache folder its info file names.
            PrototypeGenerator.CacheDirectory = info.CacheDirectory;

            using var session = Db.CreateSession();
            var shortcut = ShortcutKey.GetFromShortcut(arguments.Shortcut, session);
            // The child takes the shortcut's current prototype directly, with no mapping and no
            // outdated check.
            var prototype = shortcut.TargetPrototype;
            var teamManifest = arguments.RevNum >= 0 ? await GetTeamManifest(shortcut, arguments.RevNum) : null;
            // Nothing is downloaded here; the sources are read from the info file's sources
            // folder.
            var (rpFile, repoDir) = GetSourcePaths(info.SourcesDirectory, prototype, teamManifest);

            // BasicLinks comes from the saved prototype, which Generate commits before it starts
            // generating.
            await PrototypeGenerator.DoParallelGeneration(rpFile, shortcut, prototype, new List<Guid>(info.PageIds), repoDir, info.OutputDirectory, info.SourcesDirectory,
                prototype.BasicLinks, false, false, CompressionUtils.UseCompression(prototype.ResourceDirVersion), shortcut.User, null, teamManifest);
            // Any recorded page exception makes the exit code Error.
            return PrototypeGenerator.PagesGeneratorExceptions.IsEmpty ? GeneratorStatus.Success : GeneratorStatus.Error;
        }

        /// <summary>
        /// Where the sources are kept in the generation's temporary folder, which the child processes
        /// get as their sources folder: the file under its own name, or a team project's files in
        /// "repo".
        /// </summary>
        private static (string rpFile, string repoDir) GetSourcePaths(string genTempDir, Prototype prototype, Manifest teamManifest)
        {
            // For example, a one-file prototype "a.rp" gives ("<temp>/a.rp", null), and a team
            // project gives (null, "<temp>/repo").
            return teamManifest == null ? (Path.Combine(genTempDir, prototype.FileName), null) : (null, Path.Combine(genTempDir, "repo"));
        }

        private static async Task<Manifest> GetTeamManifest(ShortcutKey shortcut, int revNum)
        {
            // The manifest is read as a string from "<S3TripletBasePath>/<revNum>" in the versions
            // manifest bucket, through RetryFunc, and then deserialized with Json.NET.
            var json = await Utility.Utility.RetryFunc(() => AxStorage.DownloadFileToStringAsync(AxConfig.Current.VersionsManifestBucket,
                $"{shortcut.Repository.S3TripletBasePath}/{revNum}"), 5, 1000);
            return JsonConvert.DeserializeObject<Manifest>(json);
        }

        private static async Task DownloadSources(ShortcutKey shortcut, Prototype prototype, Manifest teamManifest, string rpFile, string repoDir)
        {
            if (teamManifest == null)
            {
                await PrototypeGenerator.DownloadFilePreCachedLocally(rpFile, prototype.S3FileKey, AxConfig.Current.S3RpFileBucket);
                return;
            }
            // Each key is fetched at its own recorded revision, from "<base>/<Revision>/<Key>"
            // into the same relative path under repoDir.
            foreach (var keyInfo in teamManifest.KeyInfos.Values)
            {
                await PrototypeGenerator.DownloadFilePreCachedLocally(Path.Combine(repoDir, keyInfo.Key),
                    $"{shortcut.Repository.S3TripletBasePath}/{keyInfo.Revision}/{keyInfo.Key}", AxConfig.Current.VersionsDataBucket);
            }
        }

        private static void Commit(ISession session)
        {
            // An empty transaction whose commit, under NHibernate's default flush mode, flushes
            // the session and so writes the changes made to loaded entities.
            using (var tx = session.BeginTransaction())
            {
                tx.Commit();
            }
        }

        private static IStorageProvider GetStorageProvider()
        {
            switch (AxConfig.Current.AxStorageType)
            {
                case StorageType.FileSystem:
                    return new FileStorage();
                case StorageType.S3:
                    return new S3Storage(null);
                case StorageType.Database:
                    return new DbStorage();
                default:
                    // Main calls this without a catch, so an unknown storage type ends the
                    // process.
                    throw new NotImplementedException($"Storage type {AxConfig.Current.AxStorageType} is not supported.");
            }
        }
    }
}
