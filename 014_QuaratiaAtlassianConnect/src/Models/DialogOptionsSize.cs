using System.Runtime.Serialization;

namespace Quaratia.Atlassian.Connect.Models
{
    /// <summary>
    /// Dialog sizes; written in the descriptor as the lower-case name the host reads.
    /// </summary>
    public enum DialogOptionsSize
    {
        [EnumMember(Value = "maximum")]
        Maximum
    }
}
