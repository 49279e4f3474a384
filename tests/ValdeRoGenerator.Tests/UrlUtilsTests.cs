/*
 * Checks how sub-instance host URLs are built from configuration. With no sub-instance the URL is
 * AxShareHost itself. With a sub-instance it is the DomainPrefix followed by
 * SubInstanceTopLevelDomain, so "team" + ".share.example" gives team.share.example. By default the
 * URL uses https and HttpsPort. MatchProtocolMode switches it to http and HttpPort.
 */
using ValdeRo.Generator.Utils;
using ValdeRo.Model.NH;
using Xunit;

namespace ValdeRoGenerator.Tests
{
    [Collection("AxConfig")]
    public class UrlUtilsTests
    {
        /// <summary>
        /// Only DomainPrefix is set, so the host depends on nothing else about the sub-instance.
        /// </summary>
        private static readonly SubInstance TEAM = new SubInstance { DomainPrefix = "team" };

        [Fact]
        public void SubInstanceUrlIsItsDomainUnderTheTopLevelDomain()
        {
            TestConfig.Init(("AxShareHost", "share.example"), ("SubInstanceTopLevelDomain", ".share.example"));

            Assert.Equal("https://share.example", UrlUtils.GetSubInstanceHostUrl(null));
            Assert.Equal("https://team.share.example", UrlUtils.GetSubInstanceHostUrl(TEAM));
        }

        [Fact]
        public void CustomPortsAreKeptAndMatchProtocolModeUsesPlainHttp()
        {
            // TestConfig builds the configuration from only the pairs it is given, so each call
            // repeats every setting it needs.
            TestConfig.Init(("AxShareHost", "share.example"), ("SubInstanceTopLevelDomain", ".share.example"), ("HttpPort", "8080"), ("HttpsPort", "8443"));
            Assert.Equal("https://team.share.example:8443", UrlUtils.GetSubInstanceHostUrl(TEAM));

            TestConfig.Init(("AxShareHost", "share.example"), ("SubInstanceTopLevelDomain", ".share.example"), ("HttpPort", "8080"), ("HttpsPort", "8443"), ("MatchProtocolMode", "true"));
            // MatchProtocolMode applies to the plain host below as well.
            Assert.Equal("http://team.share.example:8080", UrlUtils.GetSubInstanceHostUrl(TEAM));
            Assert.Equal("http://share.example:8080", UrlUtils.GetSubInstanceHostUrl(null));
        }
    }
}
