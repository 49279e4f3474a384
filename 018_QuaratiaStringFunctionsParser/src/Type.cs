namespace Quaratia.StringFunctionsParser
{
    /// <summary>
    /// Value types of an expression; ERROR belongs to ErrorSTO alone.
    /// </summary>
    public enum Type
    {
        INT32,
        FLOAT,
        BOOLEAN,
        STRING,
        ERROR
    }
}
