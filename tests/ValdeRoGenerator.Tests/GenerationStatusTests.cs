/*
 * Tests the Redis "generating" flags for pages and prototypes. Each GetSet call claims a flag: it
 * returns false when the flag was not set before and sets it, so a second call returns true. A
 * page flag lives under generating:{prototypeId:N}:{pageId:N} with a time-to-live taken from
 * GenerationTimeoutSeconds. Calling Set with false releases the flag.
 */
using System;
using System.Threading.Tasks;
using ValdeRo.Model.NH;
using ValdeRo.Model.NH.Caching;
using StackExchange.Redis;
using Xunit;

namespace ValdeRoGenerator.Tests
{
    /// <summary>
    /// The "generating" flags in the Redis that .ci/services starts on 127.0.0.1:6379.
    /// </summary>
    [Collection("AxConfig")]
    public class GenerationStatusTests
    {
        [Fact]
        public async Task FlagIsClaimedOnceUntilReleasedAndExpires()
        {
            // A timeout of 600 seconds is what the time-to-live range check further down expects.
            TestConfig.Init(("GenerationTimeoutSeconds", "600"));
            using var redis = await ConnectionMultiplexer.ConnectAsync("127.0.0.1:6379");
            var db = redis.GetDatabase();
            var prototype = new Prototype { Id = Guid.NewGuid() };
            // Fresh ids keep these keys apart from anything earlier runs left in the shared Redis.
            var pageId = Guid.NewGuid();

            Assert.False(await db.GetSetPageGeneratingStatus(prototype, pageId));
            Assert.True(await db.GetSetPageGeneratingStatus(prototype, pageId));
            Assert.True(await db.IsPageGenerating(prototype, pageId));
            Assert.False(await db.IsPageGenerating(prototype, Guid.NewGuid()));
            // A page flag does not mark its prototype as generating.
            Assert.False(await db.IsPrototypeGenerating(prototype));
            // The lower bound of 590 allows for the seconds that pass between claiming the flag
            // and reading its time-to-live.
            Assert.InRange((await db.KeyTimeToLiveAsync($"generating:{prototype.Id:N}:{pageId:N}")).Value.TotalSeconds, 590, 600);

            await db.SetPageGeneratingStatus(prototype, pageId, false);
            Assert.False(await db.IsPageGenerating(prototype, pageId));

            Assert.False(await db.GetSetPrototypeGeneratingStatus(prototype));
            Assert.True(await db.IsPrototypeGenerating(prototype));
            await db.SetPrototypeGeneratingStatus(prototype, false);
            Assert.False(await db.IsPrototypeGenerating(prototype));
        }
    }
}
