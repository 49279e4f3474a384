/*
 * Holds the name of the Testing host environment, the string "Testing".
 */
using ValdeRo.Config.Utils;

namespace zalledor.Extensions;

public static class Environments
{
    public static string Testing = nameof(Testing);
}
