namespace zalledor.Utils
{
    /// <summary>
    /// What a shortcut's generated content is, as PrototypeUtil.GetPrototypeType tells it.
    /// </summary>
    public enum PrototypeType
    {
        Prototype,
        TeamProject,
        Expo,
    }
}
