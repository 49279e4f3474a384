using System;

namespace Quaratia.StringFunctionsParser
{
    /// <summary>
    /// Stands for an expression that could not be read or built; its name is the reason.
    /// </summary>
    public class ErrorSTO : STO
    {
        public ErrorSTO(String message)
            : base(message, Type.ERROR, null)
        { }

        /// <summary>
        /// The error for the whole expression, from whatever failed while lexing, parsing or building it.
        /// </summary>
        public static ErrorSTO GetOverallErrorSTO(Exception e)
        {
            return new ErrorSTO(e.Message);
        }
    }
}
