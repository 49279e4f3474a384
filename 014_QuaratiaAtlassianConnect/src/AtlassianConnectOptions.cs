/*
 * Configuration objects: one AtlassianOptions section per product, plus the key server URL.
 */
using System.Collections.Generic;

namespace Quaratia.Atlassian.Connect
{
    public class AtlassianConnectOptions
    {
        public AtlassianOptions Jira { get; set; }
        public AtlassianOptions Confluence { get; set; }

        /// <summary>
        /// Where install keys are fetched from; unset means the public key server.
        /// </summary>
        public string CDNServerUrl { get; set; }
    }

    public class AtlassianOptions
    {
        /// <summary>
        /// Prefixed to every callback and descriptor path, e.g. "/jira" + "/installed"; the
        /// middleware and the descriptor lifecycle both use the combined string.
        /// </summary>
        public string Prefix { get; set; }
        public string InstallCallbackPath { get; set; }
        public string UninstallCallbackPath { get; set; }
        public string EnabledCallbackPath { get; set; }
        public string DisabledCallbackPath { get; set; }
        public string AddOnKey { get; set; }
        public string DescriptorPath { get; set; }

        /// <summary>
        /// Iterated by the Confluence provider to build link matchers, so it must not be null;
        /// empty entries are skipped.
        /// </summary>
        public List<string> AllowedDomains { get; set; }
    }
}
