using System.Collections.Generic;

namespace Quaratia.Atlassian.Connect.Models
{
    /// <summary>
    /// API model that represents a Issue Property
    /// </summary>
    public class IssueProperty
    {
        public string key { get; set; }
        /// <summary>
        /// The stored value is a list of strings, for example prototype URLs.
        /// </summary>
        public List<string> value { get; set; }
    }
}
