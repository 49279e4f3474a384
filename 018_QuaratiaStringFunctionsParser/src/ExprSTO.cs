/*
 * Derives from STO with no added members, passing name, type and value unchanged to its base
 * constructor.
 */
using System;

namespace Quaratia.StringFunctionsParser
{
    public class ExprSTO : STO
    {
        public ExprSTO(String name, Type type, String value)
            : base(name, type, value)
        { }
    }
}
