/*
 * A plain holder for the location and access details that GetRecentsByUser attaches to each recent
 * shortcut.
 */
using System;

namespace ValdeRo.Model.NH
{
    public class RecentInfo
    {
        public bool IsViewer { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public Guid FilesystemId { get; set; }
        public string FilesystemName { get; set; }
        public Guid FolderId { get; set; }
        public string FolderName { get; set; }
        public bool HasGrandParent { get; set; }
    }
}
