/*
 * Holds a set of page ids plus source, output and cache directory paths, and round-trips them
 * through a JSON file with Newtonsoft.Json. Load reads back what Save wrote, so both depend on the
 * same property names.
 */
using System.IO;
using System;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ValdeRo.Generator
{
    public class SinglePageProcInfo
    {
        public IEnumerable<Guid> PageIds { get; private set; }
        public string SourcesDirectory { get; private set; }
        public string OutputDirectory { get; private set; }
        public string CacheDirectory { get; private set; }

        public SinglePageProcInfo(IEnumerable<Guid> pageIds, string sourcesDirectory, string outputDirectory, string cacheDirectory)
        {
            // The page id sequence is stored as given, so a lazy enumerable is only enumerated
            // when Save serializes it.
            this.PageIds = pageIds;
            this.SourcesDirectory = sourcesDirectory;
            this.OutputDirectory = outputDirectory;
            this.CacheDirectory = cacheDirectory;
        }

        public void Save(string filePath)
        {
            if (File.Exists(filePath))
                File.Delete(filePath);

            string str = JsonConvert.SerializeObject(this);
            File.WriteAllText(filePath, str);
        }

        public static SinglePageProcInfo Load(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"Unable to find single page procees file info.", filePath);

            // Private setters block property assignment, so Json.NET fills the object through the
            // constructor, matching its parameter names to the JSON keys.
            SinglePageProcInfo result = JsonConvert.DeserializeObject<SinglePageProcInfo>(File.ReadAllText(filePath));
            return result;
        }

    }
}
