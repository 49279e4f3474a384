// Stand-in for the desktop application's letter casing style (not in this repository).
namespace Quaratia.Platform
{
    public enum LetterCasing
    {
        Normal,
        UpperCase,
        LowerCase,
    }
}
