using System;
using System.Threading.Tasks;
using StackExchange.Redis;
using ValdeRo.Config;

namespace ValdeRo.Model.NH.Caching
{
    /// <summary>
    /// "Generating" flags of prototypes and of their pages, shared in Redis by the generator
    /// processes and the web server. A flag is a key that exists while the work runs; it expires
    /// after the generation timeout, so a crashed generator does not block the work for good.
    /// </summary>
    public static class GenerationStatusExtensions
    {
        private static string PrototypeKey(Prototype prototype) => $"generating:{prototype.Id:N}";

        private static string PageKey(Prototype prototype, Guid pageId) => $"generating:{prototype.Id:N}:{pageId:N}";

        private static TimeSpan Expiry => TimeSpan.FromSeconds(AxConfig.Current.GenerationTimeoutSeconds ?? 1800);

        public static Task<bool> IsPrototypeGenerating(this IDatabase db, Prototype prototype) => db.KeyExistsAsync(PrototypeKey(prototype));

        public static Task SetPrototypeGeneratingStatus(this IDatabase db, Prototype prototype, bool isGenerating) => SetStatus(db, PrototypeKey(prototype), isGenerating);

        /// <summary>
        /// Marks the prototype as generating and tells whether it already was.
        /// </summary>
        public static Task<bool> GetSetPrototypeGeneratingStatus(this IDatabase db, Prototype prototype) => GetSetStatus(db, PrototypeKey(prototype));

        public static Task<bool> IsPageGenerating(this IDatabase db, Prototype prototype, Guid pageId) => db.KeyExistsAsync(PageKey(prototype, pageId));

        public static Task SetPageGeneratingStatus(this IDatabase db, Prototype prototype, Guid pageId, bool isGenerating) => SetStatus(db, PageKey(prototype, pageId), isGenerating);

        /// <summary>
        /// Marks the page as generating and tells whether it already was.
        /// </summary>
        public static Task<bool> GetSetPageGeneratingStatus(this IDatabase db, Prototype prototype, Guid pageId) => GetSetStatus(db, PageKey(prototype, pageId));

        private static Task SetStatus(IDatabase db, string key, bool isGenerating) =>
            isGenerating ? db.StringSetAsync(key, 1, Expiry) : db.KeyDeleteAsync(key);

        private static async Task<bool> GetSetStatus(IDatabase db, string key) => !(await db.StringSetAndGetAsync(key, 1, Expiry)).IsNull;
    }
}
