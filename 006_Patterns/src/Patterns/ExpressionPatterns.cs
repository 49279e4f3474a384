/*
 * Finds [[...]] spans, capturing the shortest inner text in group 1.
 */
using System.Text.RegularExpressions;

namespace Patterns
{
    internal static class ExpressionPatterns
    {
        internal static readonly Regex ExprRegex = new Regex("\\[\\[(?!\\[)(.*?)\\]\\](?=\\]*)");
    }
}
