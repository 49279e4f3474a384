/*
 * Settings object with an OrgIds array, empty by default, and an EndDate defaulting to
 * DateTime.MinValue.
 */
using System;

namespace ValdeRo.Config
{
    public class FreemiumWhitelistConfig
    {
        public string[] OrgIds { get; set; } = [];
        public DateTime EndDate { get; set; } = DateTime.MinValue;
    }
}
