// Stand-in for the desktop application's Browser values (not in this repository); the values are the ones the code names.
namespace Quaratia.Platform
{
    public enum Browser
    {
        None,
        Default,
        Firefox,
        Safari,
        Chrome,
        MicrosoftEdge,
    }
}
