/*
 * Checks how email options merge: `Override` copies only the values that are set and merges custom
 * headers. `EnsureRequiredOptions` fills a blank sender from configuration and keeps a sender that
 * is already set.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Quaratia.Mailer;
using Quaratia.Mailer.Utility;
using ValdeRo.Config;
using Xunit;

namespace QuaratiaMailer.Tests
{
    public class EmailOptionsTests
    {
        [Fact]
        public void OverrideCopiesOnlySetValuesAndMergesHeaders()
        {
            var images = new List<EmailImage> { new EmailImage { Name = "a" } };
            var target = new EmailOptions
            {
                FromAddress = "team@example.test",
                FromName = "Team",
                CustomHeaders = { ["List-Unsubscribe"] = "<u>", ["X-Keep"] = "1" }
            };

            // The empty `FromName` and the unset `FromAddress` count as not set, so "Team" and the
            // old address stay. Reply-to and the images list are copied, the images by reference.
            // Headers are merged per key, with the incoming value winning on a clash.
            target.Override(new EmailOptions
            {
                FromName = "",
                ReplyToAddress = "reply@example.test",
                Images = images,
                CustomHeaders = { ["List-Unsubscribe"] = "<v>", ["X-New"] = "2" }
            });

            Assert.Equal("team@example.test", target.FromAddress);
            Assert.Equal("Team", target.FromName);
            Assert.Equal("reply@example.test", target.ReplyToAddress);
            Assert.Same(images, target.Images);
            Assert.Equal(new Dictionary<string, string> { ["List-Unsubscribe"] = "<v>", ["X-Keep"] = "1", ["X-New"] = "2" }, target.CustomHeaders);

            // A null override is accepted and changes nothing.
            target.Override(null);
            Assert.Equal("Team", target.FromName);
        }

        [Fact]
        public void EnsureRequiredOptionsFillsOnlyBlankSenderFromSettings()
        {
            // `AxConfig` is initialized from in-memory settings, which hold the two sender keys
            // read below.
            AxConfig.Init(new ConfigurationBuilder()
                .AddInMemoryCollection(new Dictionary<string, string>
                {
                    ["EmailSenderAddress"] = "notify@example.test",
                    ["EmailSender"] = "Notifier"
                })
                .Build());

            var blank = new EmailOptions();
            blank.EnsureRequiredOptions();
            Assert.Equal("notify@example.test", blank.FromAddress);
            Assert.Equal("Notifier", blank.FromName);

            // A sender that is already set is kept, not replaced from configuration.
            var set = new EmailOptions { FromAddress = "me@example.test", FromName = "Me" };
            set.EnsureRequiredOptions();
            Assert.Equal("me@example.test", set.FromAddress);
            Assert.Equal("Me", set.FromName);
        }
    }
}
