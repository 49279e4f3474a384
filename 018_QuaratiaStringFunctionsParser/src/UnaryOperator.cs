/*
 * Prefix operators; MyParser.UnaryOperation applies NOT to booleans and the two signs to numbers
 * or strings.
 */
namespace Quaratia.StringFunctionsParser
{
    public enum UnaryOperator
    {
        POSITIVE,
        NEGATIVE,
        NOT
    }
}
