using System;

namespace Quaratia.StringFunctionsParser
{
    /// <summary>
    /// Symbol-table entry for a value of an expression: its name, its type and the JavaScript that
    /// gives the value when the prototype runs.
    /// </summary>
    public class STO
    {
        public STO(String name, Type type, String value)
        {
            Name = name;
            Type = type;
            Value = value;
        }

        public String Name { get; }

        public Type Type { get; }

        public String Value { get; }

        /// <summary>
        /// The JavaScript of the value, as Evaluator.generateMatch joins it into the text.
        /// </summary>
        public override String ToString()
        {
            return Value;
        }
    }
}
