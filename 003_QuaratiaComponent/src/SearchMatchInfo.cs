/*
 * Immutable description of one search result: the kind of hit, the object and package it was found
 * in, and the span within that object's text. SearchController also uses it, with offset -1 and
 * length 0, as the NotFound and Finish markers.
 */
using System;
using System.Collections.Generic;

namespace Quaratia.Component
{
    public class SearchMatchInfo
    {
        public SearchMatchInfo(SearchMatchType matchType, object matchObj, Guid matchObjPkgId, int index, int textLen, SearchOptions options)
        {
            // Holds extra per-hit data keyed by name. SearchController stores the matched property
            // under "property-name" and, for annotation hits, the annotation under "Annotation".
            MatchProperties = new SortedDictionary<string, object>();
            MatchType = matchType;
            // May be a DiagramObject, a PageFragment, a TextBlock or null, depending on which
            // SearchController path produced the hit.
            MatchObject = matchObj;
            MatchObjectPackageId = matchObjPkgId;
            TextStartIndex = index;
            TextLength = textLen;
            Options = options;
        }

        public object MatchObject { get; }

        public Guid MatchObjectPackageId { get; }

        public SearchMatchType MatchType { get; }

        public int TextStartIndex { get; }

        public int TextLength { get; }

        public SearchOptions Options { get; }

        public IDictionary<string, object> MatchProperties { get; }

        public bool Annotation()
        {
            return MatchType == SearchMatchType.Annotation;
        }

        public bool TextObject()
        {
            return MatchType == SearchMatchType.TextObject;
        }

        public bool Interaction()
        {
            return MatchType == SearchMatchType.Interaction;
        }

        public bool Label()
        {
            return MatchType == SearchMatchType.Label;
        }

        public bool NotFound()
        {
            return MatchType == SearchMatchType.NotFound;
        }

        public bool Finish()
        {
            return MatchType == SearchMatchType.Finish;
        }

        public bool PageNote()
        {
            return MatchType == SearchMatchType.PageNote;

        }
    }
}
