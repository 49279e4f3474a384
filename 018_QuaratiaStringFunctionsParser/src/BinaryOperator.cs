namespace Quaratia.StringFunctionsParser
{
    /// <summary>
    /// The order matches MyParser's operator symbols.
    /// </summary>
    public enum BinaryOperator
    {
        ADDITION,
        SUBTRACTION,
        MULTIPLICATION,
        DIVISION,
        MODULUS,
        EQUAL,
        NOT_EQUAL,
        LESS_THAN,
        LESS_THAN_EQUAL,
        GREATER_THAN,
        GREATER_THAN_EQUAL,
        AND,
        OR
    }
}
