namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Regular workspaces are owned by a user; the others are one per organization. Templates and
    /// libraries are its shared assets, and the organization filesystem holds the organization's
    /// own shortcut in its root folder.
    /// </summary>
    public enum FilesystemType
    {
        Regular = 0,
        Template = 1,
        Library = 2,
        Organization = 3,
    }
}
