// Stand-in for the desktop application's string helpers (not in this repository): the string
// extensions that the parts call.
namespace Quaratia
{
    public static partial class StringAdditions
    {
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
