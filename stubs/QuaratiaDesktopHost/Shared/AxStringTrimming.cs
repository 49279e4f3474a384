// Stand-in for the desktop application's AxStringTrimming values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum AxStringTrimming
    {
        None,
        EllipsisCharacter,
        EllipsisWord,
        none = None,
        fromModelEllipsis = EllipsisCharacter,
    }
}
