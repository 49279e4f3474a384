/*
 * Search-match delegate and the kinds of match result, including not-found and finish.
 */
namespace Quaratia.Component
{
    public delegate void SearchMatchEventHandler(object sender, SearchMatchEventArgs e);

    public enum SearchMatchType
    {
        Annotation,
        TextObject,
        Interaction,
        Label,
        NotFound,
        Finish,
        PageNote
    }
}
