/*
 * Reports one sub-instance's subscription and usage state: whether it is subscribed, whitelisted
 * with an expiry, and past the free allowance, with current counts and limits for documents,
 * whiteboards, templates and libraries.
 */
using System;

namespace ValdeRo.Shared.Models
{
    public class SubInstanceCloudPlusStatus
    {
        public Guid SubInstanceId { get; set; }

        public bool IsSubscribed { get; set; }

        public bool IsFreemiumExceeded { get; set; }

        public int DocumentsCount { get; set; }

        public int WhiteboardsCount { get; set; }

        public int TemplatesCount { get; set; }

        public int LibrariesCount { get; set; }

        public int DocumentsLimit { get; set; }

        public int WhiteboardsLimit { get; set; }

        public int TemplatesLimit { get; set; }

        public int LibrariesLimit { get; set; }

        public bool IsWhitelisted { get; set; }

        public DateTime WhitelistExpiration { get; set; }
    }
}
