/*
 * Splits a query on spaces, dropping empty pieces, and precomputes views of the resulting terms
 * for matching and scoring.
 */
using System.Linq;

namespace ValdeRo.Shared.Models.Search;

public record SearchTerms
{
    public string Query { get; }
    public string[] Terms { get; }
    public bool HasTerms { get; }
    public bool HasMulti { get; }
    public string First { get; }
    public string Last { get; }
    public string Head { get; }
    public string[] HeadTerms { get; }
    public string Tail { get; }
    public string[] TailTerms { get; }
    public double PrefixBoost { get; }

    public SearchTerms(string query)
    {
        Query = query;
        Terms = query.Split(" ", System.StringSplitOptions.RemoveEmptyEntries);
        HasTerms = Terms.Length > 0;
        HasMulti = Terms.Length > 1;
        First = HasTerms ? Terms[0] : "";
        Last = HasTerms ? Terms[^1] : "";
        // With a single term, HeadTerms and TailTerms are both empty. For "a b c", Head is "a b"
        // and Tail is "b c".
        HeadTerms = HasMulti
            ? Terms.Take(Terms.Length - 1).ToArray()
            : [];
        Head = string.Join(" ", HeadTerms);
        TailTerms = HasMulti
            ? Terms.Skip(1).ToArray()
            : [];
        Tail = string.Join(" ", TailTerms);
        // The boost grows with the length of the last term. For "report des", Last is "des" with
        // length 3, which gives 1. A one-letter last term or an empty query gives 0.
        PrefixBoost = Last.Length switch
        {
            < 2 => 0,
            < 3 => 0.2,
            < 4 => 1,
            _ => 5
        };
    }
}
