using ValdeRo.Model.NH;
using System.Collections.Generic;

namespace ValdeRo.Shared.Models;

/// <summary>
/// TotalRevisionCount may be larger than Revisions.Count when only a page of revisions is returned.
/// </summary>
public class HistoryListingJs
{
    public int TotalRevisionCount { get; set; }

    public List<HistoryJs> Revisions { get; set; }

    /// <summary>
    /// Keyed by string because JSON object keys must be strings.
    /// </summary>
    public Dictionary<string, UserProfileJs> Profiles { get; set; }
}

public class HistoryJs
{
    public int Revision { get; set; }

    public SsoResponse User { get; set; }


        /// <summary>
        /// Notes property is obsolete. Please use Changeset field outside Notesrichtext 
        /// with Cloud versions "19.4" and later
        /// </summary>
    public string? Notes { get; set; }


        /// <summary>
        /// Changeset property is the newer replacement for notes with fully rich text support
        /// 
        /// Use this with Cloud versions "19.4" and later
        /// </summary>
    public Changeset Changeset { get; set; }
    
    public RichText NotesRichText { get; set; }

    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// Both major-version fields stay null except on the history item kind named in their own
    /// comments.
    /// </summary>
    public int? NewMajorVersion { get; set; } // Used only for major version created history item

    public int? OldMajorVersion { get; set; } // Used only for rollback history item
}
