namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Who may join a workspace without an invitation. None means invitation only; the others let
    /// members of the workspace's organization join: as viewers, as editors, or admins only.
    /// </summary>
    public enum FilesystemDefaultMappingType
    {
        None = 0,
        Organization = 1,
        Editor = 2,
        AdminOnly = 3,
    }
}
