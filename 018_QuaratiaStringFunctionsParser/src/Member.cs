using System;

namespace Quaratia.StringFunctionsParser
{
    /// <summary>
    /// A function or property of a string value, as MyParser.GetFunc and MyParser.GetProp find it.
    /// Arguments are numbers or strings, between MinArgs and MaxArgs of them.
    /// </summary>
    public class Member
    {
        public Member(String name, Type result, int minArgs = 0, int maxArgs = 0)
        {
            Name = name;
            Result = result;
            MinArgs = minArgs;
            MaxArgs = maxArgs;
        }

        public String Name { get; }

        public Type Result { get; }

        public int MinArgs { get; }

        public int MaxArgs { get; }
    }
}
