// Stand-in for the desktop application's AxWordWrapping values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum AxWordWrapping
    {
        NoWrap,
        WordWrap,
        EmergencyBreak,
        WholeWord,
        Character,
        noWrap = NoWrap,
        wordWrap = WordWrap,
        allPossible = EmergencyBreak,
    }
}
