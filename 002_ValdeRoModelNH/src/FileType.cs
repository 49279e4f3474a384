namespace ValdeRo.Model.NH
{
    /// <summary>
    /// Kind of a shortcut. Stored as its number; the search model's ShortcutType is a plain cast of
    /// it, so values 0 to 10 must keep matching ShortcutType (5 is unused there too).
    /// </summary>
    public enum FileType
    {
        Prototype = 0,
        TeamRp = 1,
        Library = 2,
        TeamLib = 3,
        Expo = 4,
        Whiteboard = 6,
        Document = 7,
        Design = 8,
        Bookmark = 9,
        Filesystem = 10,
        Organization = 11,
        /// <summary>
        /// Kinds that zalledor's authorization handlers exempt (a published template's own
        /// instance, a system prototype); nothing in this version creates them.
        /// </summary>
        PublishTemplate = 12,
        SysProto = 13,

        /// <summary>
        /// Older names for the same kinds: the second RP kind is the library, the RP folder kind the
        /// team library, and the online kinds are whiteboards, documents and designs.
        /// </summary>
        Prototype2 = Library,
        PrototypeFolder = TeamLib,
        RpOnline = Whiteboard,
        Online = Document,
        TeamOnline = Design,
    }
}
