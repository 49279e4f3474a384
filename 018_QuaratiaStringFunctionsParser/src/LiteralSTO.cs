using System;
using System.Globalization;

namespace Quaratia.StringFunctionsParser
{
    /// <summary>
    /// A constant number or boolean, known while the expression is built, so operators on two of
    /// them are worked out at once. Numbers are doubles, INT32 ones included.
    /// </summary>
    public class LiteralSTO : STO
    {
        public LiteralSTO(Type type, double number)
            : base(number.ToString(CultureInfo.InvariantCulture), type, number.ToString(CultureInfo.InvariantCulture))
        {
            Number = number;
        }

        public LiteralSTO(Type type, bool boolean)
            : base(boolean ? "true" : "false", type, boolean ? "true" : "false")
        {
            Boolean = boolean;
        }

        public double Number { get; }

        public bool Boolean { get; }
    }
}
