/*
 * A compact, MessagePack-serializable copy of a PrototypePackageInfo: its identifiers, file name,
 * URL, page metadata and failure timestamp. CachedPpiBag uses it as its element type.
 */
using ValdeRo.Model.NH;
using MessagePack;

namespace zalledor.Services;

[MessagePackObject]
public class SlimPpi
{
    [Key(0)]
    public Guid Id { get; }

    [Key(1)]
    public Guid ShortcutId { get; }

    [Key(2)]
    public Guid? PrototypeId { get; }

    [Key(3)]
    public Guid PackageId { get; }

    [Key(4)]
    public string FileName { get; }

    [Key(5)]
    public string PrettyUrl { get; }

    [Key(6)]
    public string PageTitle { get; }

    [Key(7)]
    public string MetaDescription { get; }

    [Key(8)]
    public DateTime? GenerationFailedTimestamp { get; }

    public SlimPpi(PrototypePackageInfo sourceInfo)
    {
        // The constructor reads ShortcutKey.Id, so the source must have a non-null ShortcutKey.
        Id = sourceInfo.Id;
        PrototypeId = sourceInfo.PrototypeId;
        ShortcutId = sourceInfo.ShortcutKey.Id;
        PackageId = sourceInfo.PackageId;
        FileName = sourceInfo.FileName;
        PrettyUrl = sourceInfo.PrettyUrl;
        PageTitle = sourceInfo.PageTitle;
        MetaDescription = sourceInfo.MetaDescription;
        GenerationFailedTimestamp = sourceInfo.GenerationFailedTimestamp;
    }

    /// <summary>
    /// MessagePack passes the values for keys 0 to 8 to this constructor by position, so the
    /// parameter order must match the Key numbers. Renumbering keys also stops data serialized
    /// earlier from reading back correctly.
    /// </summary>
    [SerializationConstructor]
    public SlimPpi(Guid id, Guid shortcutId, Guid? prototypeId, Guid packageId, string filename, string prettyUrl, string pageTitle, string metaDescription, DateTime? generationFailedTimestamp)
    {
        Id = id;
        PrototypeId = prototypeId;
        ShortcutId = shortcutId;
        PackageId = packageId;
        FileName = filename;
        PrettyUrl = prettyUrl;
        PageTitle = pageTitle;
        MetaDescription = metaDescription;
        GenerationFailedTimestamp = generationFailedTimestamp;
    }
}
