/*
 * Decorations for the ends of a line or connector. The members have no explicit values, so each is
 * numbered by its position counting from None, which is 0 and is the default of an unset field.
 * Inserting or reordering members renumbers every one after it.
 */
namespace Quaratia.Mivitor.Graphics {
    /// <summary>
    /// Decoration drawn at the end of a line or connector.
    /// </summary>
    internal enum LineEnding {
        None,
        ReverseCrow,
        FilledTriangle,
        SkinnyTriangle,
        Diamond,
        CrossBar,
        HalfReverseCrow,
        CurvedReverseCrow,
        DoubleReverseCrow,
        Crow,
        DoubleFilledTriangle,
        HollowTriangle,
        DoubleHollowTriangle,
        DoubleCrossBar,
        SlantedBar,
        TBar,
        HollowDiamond,
        FilledCircle,
        HollowCircle,
        FilledSquare,
        HollowSquare,
        CrowHollowCircle,
        CrossBarHollowCircle,
        DrowCrossBar,
        TBarReverseCrow,
        LargeHollowTriangle,
        LargeFilledTriangle,
        LargeHollowDiamond,
        LargeFilledDiamond,
    }
}
