/*
 * Runs find and replace over diagram text in two modes. Interactive search (BeginSearch, then Next
 * and Replace) builds a lazy sequence of hits over the current diagram's objects in top-to-bottom,
 * left-to-right order, then page notes and annotations. It steps through that sequence one hit at
 * a time, raising SearchMatch for each hit and a NotFound or Finish marker at the end. File-wide
 * search (GetContexts, GetMatchesFromFile, ReplaceAll) loads each selected package's saved context
 * and scans its text blocks directly. Both modes share the options, the text provider and the
 * client.
 */
using System;
using System.Collections.Generic;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Objects;
using Quaratia.DocumentModel.Saving;
using Quaratia.Event;
using Quaratia.IO;
using Quaratia.Linq;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;
using Enumerable = Quaratia.Linq.Enumerable;

namespace Quaratia.Component
{
    public class SearchController
    {
        /// <summary>
        /// One provider serves every search. BeginSearch and AllMatches overwrite its search text
        /// and case flag, and lazy sequences read those settings when they are enumerated, not when
        /// they are built.
        /// </summary>
        private readonly TextMatchSearchProvider _Provider = new TextMatchSearchProvider();
        private readonly AxWeakEvent<SearchMatchEventArgs> _SearchMatch = new AxWeakEvent<SearchMatchEventArgs>();
        private readonly AxWeakEvent<ReplaceMatchEventArgs> _ReplaceMatch = new AxWeakEvent<ReplaceMatchEventArgs>();
        private readonly AxWeakEvent _ResetSearch = new AxWeakEvent();
        /// <summary>
        /// Set by BeginSearch or AllMatches, and read later by Next, GetStartingSearchObj and the
        /// outer-object handler. The handler treats null as no search in progress.
        /// </summary>
        private SearchOptions _CurrentSearchOptions;
        /// <summary>
        /// Lazy enumerator over the current interactive search. Next advances it, so BeginSearch
        /// must run first.
        /// </summary>
        private IEnumerator<SearchMatchInfo> _CurrentEnumerator;
        /// <summary>
        /// Counts hits returned by Next since BeginSearch, so that NotFound can be told apart from
        /// Finish when the sequence ends.
        /// </summary>
        private int _MatchCount;
        private readonly IClient _Client;

        public event SearchMatchEventHandler SearchMatch
        {
            add { _SearchMatch.Add(value, true); }
            remove { _SearchMatch.Remove(value); }
        }
        public event ReplaceMatchEventHandler ReplaceMatch
        {
            add { _ReplaceMatch.Add(value, true); }
            remove { _ReplaceMatch.Remove(value); }
        }

        private void OnSearchMatch(SearchMatchEventArgs e)
        {
            _SearchMatch.Invoke(this, e);
        }

        private void OnReplaceMatch(ReplaceMatchEventArgs e)
        {
            _ReplaceMatch.Invoke(this, e);
        }

        public event EventHandler ResetSearch
        {
            add { _ResetSearch.Add(value, true); }
            remove { _ResetSearch.Remove(value); }
        }

        public void OnResetSearch(EventArgs e)
        {
            _ResetSearch.Invoke(this, e);
        }

        /// <summary>
        /// Subscribes to outer-object changes so that a running search is restarted on the new
        /// outer object.
        /// </summary>
        public SearchController(IClient client)
        {
            _Client = client;
            _Client.OuterObjectChanged += Client_OuterObjectChanged;
        }

        /// <summary>
        /// Any change clears the current hit. If a search is in progress and no outer object is
        /// left, all search state is dropped. Otherwise, if the search was scoped to a diagram, it
        /// restarts from the top of the new outer object's diagram. That diagram is the object
        /// itself when it is a Diagram, and otherwise the PageFragment's Diagram.
        /// </summary>
        private void Client_OuterObjectChanged(object sender, EventArgs e)
        {
            CurrentMatch = null;

            if (_CurrentSearchOptions == null)
            {
                return;
            }

            if (_Client.OuterObject == null)
            {
                _CurrentEnumerator = null;
                _CurrentSearchOptions = null;
                _MatchCount = 0;
                return;
            }

            if (_CurrentSearchOptions.StartingSearchDiagram != null)
            {
                var diag = _Client.OuterObject as Diagram
                               ?? ((PageFragment)_Client.OuterObject).Diagram;

                _CurrentSearchOptions.StartingSearchDiagram = diag;
                // Clearing the selection makes GetStartingSearchObj return null, so the restarted
                // search begins at the first object.
                _CurrentSearchOptions.StartingSearchSelection = null;
                BeginSearch(_CurrentSearchOptions);
            }
        }

        /// <summary>
        /// Picks the top-left object of the starting selection, using the same ordering as the
        /// search itself, and returns its selectable form. Returns null when the selection is
        /// missing or empty.
        /// </summary>
        private DiagramObject GetStartingSearchObj()
        {
            if (_CurrentSearchOptions.StartingSearchSelection == null)
            {
                return null;
            }

            var startingObjs = new List<DiagramObject>(_CurrentSearchOptions.StartingSearchSelection);

            if (startingObjs.Count == 0)
            {
                return null;
            }

            SortDiagramObjectsByPos(startingObjs);
            return startingObjs[0].SelectableObject(false);
        }

        /// <summary>
        /// Only builds the sequence; nothing is searched until Next is called. Page notes are added
        /// only for a top-level diagram whose owner is a PageFragment, and annotations come last.
        /// The match count restarts at zero.
        /// </summary>
        public void BeginSearch(SearchOptions options)
        {
            CurrentMatch = null;
            _CurrentSearchOptions = options;
            _Provider.ToFind = options.SearchText;
            _Provider.MatchCase = options.MatchCase;

            // GetStartingSearchObj reads _CurrentSearchOptions, so the options must be stored
            // before this line.
            var matches = GetMatchesFromDiagramObjects(_CurrentSearchOptions.StartingSearchDiagram.DiagramObjects, GetStartingSearchObj(), _CurrentSearchOptions);
            var owningFragment = _CurrentSearchOptions.StartingSearchDiagram.Owner as PageFragment;

            if (options.IncludePageNotes && !(_CurrentSearchOptions.StartingSearchDiagram is SubDiagram) && owningFragment != null)
            {
                matches = Join(matches, GetMatchesFromPageAnnotation(owningFragment, _CurrentSearchOptions));
            }

            if (options.IncludeAnnotations)
            {
                matches = Join(matches, GetMatchesFromAnnotations(owningFragment, _CurrentSearchOptions));
            }

            _CurrentEnumerator = matches.GetEnumerator();
            _MatchCount = 0;
        }

        /// <summary>
        /// Lazy concatenation: the second sequence is not touched until the first is exhausted.
        /// </summary>
        private IEnumerable<T> Join<T>(IEnumerable<T> one, IEnumerable<T> two)
        {
            foreach (var t in one)
            {
                yield return t;
            }

            foreach (var t in two)
            {
                yield return t;
            }
        }

        public SearchMatchInfo CurrentMatch { get; private set; }

        /// <summary>
        /// Raises SearchMatch for a caller-supplied hit without moving the enumerator or changing
        /// CurrentMatch.
        /// </summary>
        public void TriggerMatch(SearchMatchInfo info)
        {
            OnSearchMatch(new SearchMatchEventArgs(info));
        }

        /// <summary>
        /// Each call raises exactly one event. Once the sequence is exhausted, every further call
        /// reports the end again: NotFound if no hit was returned since BeginSearch, and Finish
        /// otherwise. Both markers carry no object, an empty package id, offset -1 and length 0.
        /// </summary>
        public void Next()
        {
            if (_CurrentEnumerator.MoveNext())
            {
                _MatchCount++;
                CurrentMatch = _CurrentEnumerator.Current;
                OnSearchMatch(new SearchMatchEventArgs(_CurrentEnumerator.Current));
            }
            else
            {
                CurrentMatch = null;

                if (_MatchCount == 0)
                {
                    OnSearchMatch(new SearchMatchEventArgs(new SearchMatchInfo(SearchMatchType.NotFound, null, Guid.Empty, -1, 0, _CurrentSearchOptions)));
                }
                else
                {
                    OnSearchMatch(new SearchMatchEventArgs(new SearchMatchInfo(SearchMatchType.Finish, null, Guid.Empty, -1, 0, _CurrentSearchOptions)));
                }
            }
        }

        /// <summary>
        /// The ReplaceMatch handlers do the actual edit; this method only signals it, clears the
        /// open editors and moves on. The per-object matcher re-reads the object's text at each
        /// step, so any text a handler changed is what the next step searches.
        /// </summary>
        public void Replace(string newText, IClient client)
        {
            if (CurrentMatch != null)
            {
                OnReplaceMatch(new ReplaceMatchEventArgs(new ReplaceInfo(CurrentMatch, newText)));
            }

            client.ClearEditorsMaintainComponent();
            Next();
        }

        /// <summary>
        /// Builds the same sequence as BeginSearch, minus annotations, and returns it to the caller
        /// instead of storing it. It still overwrites the shared options and provider settings,
        /// which a pending interactive enumerator then uses.
        /// </summary>
        public IEnumerable<SearchMatchInfo> AllMatches(SearchOptions options)
        {
            _CurrentSearchOptions = options;
            _Provider.ToFind = _CurrentSearchOptions.SearchText;
            _Provider.MatchCase = _CurrentSearchOptions.MatchCase;

            var matches = GetMatchesFromDiagramObjects(options.StartingSearchDiagram.DiagramObjects, GetStartingSearchObj(), options);
            var owningFragment = _CurrentSearchOptions.StartingSearchDiagram.Owner as PageFragment;

            if (options.IncludePageNotes && !(_CurrentSearchOptions.StartingSearchDiagram is SubDiagram) && owningFragment != null)
            {
                matches = Join(matches, GetMatchesFromPageAnnotation(owningFragment, _CurrentSearchOptions));
            }
            return matches;
        }

        /// <summary>
        /// Orders by Y, then X, ascending, returning only the sign of each difference. Example:
        /// (10, 5) against (10, 3) ties on Y, so the X difference of 2 gives 1 and the second
        /// object sorts first.
        /// </summary>
        private void SortDiagramObjectsByPos(List<DiagramObject> diagObjs)
        {
            diagObjs.Sort((DiagramObject obj1, DiagramObject obj2) =>
            {
                var diffTop = obj1.Location.Y - obj2.Location.Y;
                var diffLeft = obj1.Location.X - obj2.Location.X;

                if (diffTop != 0)
                {
                    return diffTop < 0 ? -1 : 1;
                }

                if (diffLeft != 0)
                {
                    return diffLeft < 0 ? -1 : 1;
                }

                return 0;
            });
        }

        /// <summary>
        /// Searches every property of each annotation on the starting diagram; pf serves only as
        /// the non-null guard and as the package id. These hits have no match object, so the
        /// property and the annotation are stored in MatchProperties.
        /// </summary>
        private IEnumerable<SearchMatchInfo> GetMatchesFromAnnotations(PageFragment pf, SearchOptions options)
        {
            if (pf != null)
            {
                foreach (var ann in _CurrentSearchOptions.StartingSearchDiagram.Annotations)
                {
                    foreach (var pName in ann.EffectivePropertyKey.PropertyNames)
                    {
                        var propName = pName.Name;
                        var matches = GetMatchesForObjectWithSelector(ann, x => x.GetPropertyTextValue(propName));

                        foreach (var m in matches)
                        {
                            var info = new SearchMatchInfo(SearchMatchType.Annotation, null, pf.PackageId, m.StartIndex, options.SearchText.Length, options);
                            info.MatchProperties["property-name"] = pName;
                            info.MatchProperties["Annotation"] = ann;

                            yield return info;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs the same per-property scan over the page fragment's own annotation, with the
        /// fragment as the match object and PageNote as the type.
        /// </summary>
        private IEnumerable<SearchMatchInfo> GetMatchesFromPageAnnotation(PageFragment pf, SearchOptions options)
        {
            if (pf != null)
            {
                var ann = pf.Annotation;

                foreach (var pName in ann.EffectivePropertyKey.PropertyNames)
                {
                    var propName = pName.Name;
                    var matches = GetMatchesForObjectWithSelector(ann, x => x.GetPropertyTextValue(propName));

                    foreach (var m in matches)
                    {
                        var info = new SearchMatchInfo(SearchMatchType.PageNote, pf, pf.PackageId, m.StartIndex, options.SearchText.Length, options);
                        info.MatchProperties["property-name"] = pName;
                        yield return info;
                    }
                }
            }
        }

        /// <summary>
        /// Walks up the Parent chain for as long as each parent is a DiagramObject. The object
        /// itself is not counted as its own parent.
        /// </summary>
        private bool IsParentOf(DiagramObject potentialParent, DiagramObject potentialChild)
        {
            var curr = potentialChild.Parent as DiagramObject;
            while (curr != null)
            {
                if (curr == potentialParent)
                {
                    return true;
                }

                curr = curr.Parent as DiagramObject;
            }

            return false;
        }

        /// <summary>
        /// Yields hits in increasing start order. Each step re-runs the provider on freshly
        /// selected text and takes the first hit that starts after the last one. Example: finding
        /// "aa" in "aaa" yields 0, then 1, then stops because no hit starts after 1.
        /// </summary>
        private IEnumerable<SearchProviderMatch> GetMatchesForObjectWithSelector<T>(T item, AxFunc<T, string> selector)
        {
            var currentTextObjMatch = _Provider.Search(selector(item)).FirstOrDefault();

            while (currentTextObjMatch != null)
            {
                yield return currentTextObjMatch;
                var lastStartIndex = currentTextObjMatch.StartIndex;
                currentTextObjMatch = _Provider.Search(selector(item)).Where(m => m.StartIndex > lastStartIndex).FirstOrDefault();
            }
        }

        /// <summary>
        /// Searches depth-first over objects in position order. Each object's text hits come first,
        /// then hits from its child objects (inline links excluded, searched in full), then its
        /// label (Name) hits when annotations are included.
        /// </summary>
        private IEnumerable<SearchMatchInfo> GetMatchesFromDiagramObjects(IEnumerable<DiagramObject> from, DiagramObject startObj, SearchOptions options)
        {
            var diagObjs = new List<DiagramObject>(from);

            SortDiagramObjectsByPos(diagObjs);

            // With a start object, scanning begins at the first sorted object that is that object
            // or one of its ancestors. If none qualifies, startIndex ends at Count and this level
            // yields nothing.
            var startIndex = 0;

            if (startObj != null)
            {
                for (; startIndex < diagObjs.Count
                    && diagObjs[startIndex] != startObj
                       && !IsParentOf(diagObjs[startIndex], startObj); startIndex++)
                {
                }
            }

            for (var i = startIndex; i < diagObjs.Count; i++)
            {
                var dObj = diagObjs[i];
                var textMatches = GetMatchesForObjectWithSelector(dObj, obj => obj.Text);

                foreach (var m in textMatches)
                {
                    yield return new SearchMatchInfo(SearchMatchType.TextObject, dObj, dObj.RootOwner.PackageId, m.StartIndex, m.Length, options);
                }

                var container = dObj as IDiagramObjectContainer;

                if (container != null)
                {
                    foreach (var m in GetMatchesFromDiagramObjects(((IEnumerable<DiagramObject>)container.DiagramObjects).NotOfType<InlineLink>(), null, options))
                    {
                        yield return m;
                    }
                }

                if (options.IncludeAnnotations)
                {
                    var labelMatches = GetMatchesForObjectWithSelector(dObj, x => x.Name);

                    foreach (var m in labelMatches)
                    {
                        var info = new SearchMatchInfo(SearchMatchType.Label, dObj, dObj.RootOwner.PackageId, m.StartIndex, options.SearchText.Length, options);
                        yield return info;
                    }
                }
            }
        }

        /// <summary>
        /// Maps a saved block's "type" property to a hit type. Annotation field values count as
        /// page notes when the block has a "page-note" key, and unknown types map to NotFound.
        /// </summary>
        private SearchMatchType GetSearchMatchTypeFromTextBlockProperty(TextBlock b)
        {
            switch ((string)b.Properties["type"])
            {
                case "rich-text-object":
                case "plain-text-object":
                    return SearchMatchType.TextObject;

                case "annotation-field-value":
                    if (b.Properties.ContainsKey("page-note") == false)
                    {
                        return SearchMatchType.Annotation;
                    }
                    else
                    {
                        return SearchMatchType.PageNote;
                    }

                case "label":
                    return SearchMatchType.Label;

                default:
                    return SearchMatchType.NotFound;
            }
        }

        /// <summary>
        /// Flattens the package context, keeps the keyed dictionaries that are text blocks, and
        /// scans their text. Blocks are filtered first by panel rules and then by which kinds of
        /// content the options include.
        /// </summary>
        private IEnumerable<SearchMatchInfo> GetMatchesFromPackageContext(SearchOptions options, PackagePersistenceContext pkgCtx, Guid pkgId, Guid subPkgId)
        {
            var savedTextObjs = Enumerable.Select(
            Enumerable.Where<Saveable>(PackagePersistenceContext.Flatten(pkgCtx), s => (s is KeyedDictionary) && TextBlock.IsTextBlock(s)),
                                                              s => TextBlock.GetTextBlock(((KeyedDictionary)s)));

            foreach (var b in savedTextObjs)
            {
                // Blocks with a "parent-panel-name" key are treated as dynamic panel blocks.
                var isDynamicPanel = b.Properties.ContainsKey("parent-panel-name");

                // When specific panels are chosen, ordinary blocks are skipped in packages marked
                // for specific-panel search. Panel blocks are skipped unless their parent diagram
                // id is selected for this package.
                if (options.IncludeSpecificPanels)
                {
                    if (isDynamicPanel == false
                            && options.ShouldSearchSpecificPanelsOnPackage(pkgId))
                    {
                        continue;
                    }
                    else if (isDynamicPanel)
                    {
                        var guid = new Guid(((object)b.Properties["parent-diagram-id"]).ToString());
                        if (!options.ShouldSearchPanelDiagramId(pkgId, guid))
                        {
                            continue;
                        }
                    }
                }

                // Panel blocks that reach this point are kept only if dynamic panels are included
                // or this package has specific panels. Ordinary blocks always pass.
                if (isDynamicPanel == false || (options.IncludeDynamicPanels || options.ShouldSearchSpecificPanelsOnPackage(pkgId)))
                {
                    var matchType = GetSearchMatchTypeFromTextBlockProperty(b);

                    if (matchType == SearchMatchType.Annotation && options.IncludeAnnotations == false)
                    {
                        continue;
                    }

                    if (matchType == SearchMatchType.Label && options.IncludeAnnotations == false)
                    {
                        continue;
                    }

                    if (matchType == SearchMatchType.PageNote && options.IncludePageNotes == false)
                    {
                        continue;
                    }

                    var strIndex = 0;

                    // Scans with overlaps, restarting one character past each hit, and compares
                    // lowercased copies when case is ignored. Example: "ab" in "abab" hits 0 and
                    // 2, then IndexOf from 3 returns -1 and the loop ends.
                    while (strIndex >= 0 && strIndex < b.Text.Length)
                    {
                        var searchTxt = options.MatchCase ? options.SearchText : options.SearchText.ToLower();
                        var matchTxt = options.MatchCase ? b.Text : b.Text.ToLower();

                        strIndex = matchTxt.IndexOf(searchTxt, strIndex);

                        if (strIndex >= 0)
                        {
                            var matchInfo = new SearchMatchInfo(matchType, b, pkgId, strIndex, options.SearchText.Length, options);
                            yield return matchInfo;
                            strIndex++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields hits from every loaded package and sub-package context. Contexts are
        /// loaded only as the caller enumerates.
        /// </summary>
        public IEnumerable<SearchMatchInfo> GetMatchesFromFile(SearchOptions options, DocumentFile file)
        {
            foreach (var entry in GetContexts(options, file))
            {
                var pkgCtx = entry.Item3;
                if (pkgCtx != null)
                {
                    foreach (var m in GetMatchesFromPackageContext(options, pkgCtx, entry.Item1, entry.Item2))
                    {
                        yield return m;
                    }
                }
            }
        }

        /// <summary>
        /// Shifts a hit's original offset by the length change of each earlier hit in the same
        /// block. This requires those hits to sit just before it in the list, as the scan produces
        /// them. Example: replacing "ab" with "xyz" at the third hit, two earlier hits add 2 × (3 −
        /// 2) = 2, so offset 10 becomes 12.
        /// </summary>
        private int GetTextIndexOffset(List<SearchMatchInfo> matches, int matchIndex, string replaceText)
        {
            var offset = 0;
            var curr = matches[matchIndex];

            for (var j = matchIndex - 1; j >= 0 && matches[j].MatchObject == curr.MatchObject; j--)
            {
                offset += replaceText.Length - curr.TextLength;
            }

            return offset;
        }

        /// <summary>
        /// Yields each requested package's main context (sub-package id Guid.Empty), then the
        /// context of each of its sub-packages, skipping any that load as null. Package-loading
        /// errors are trapped until the enumeration ends or its enumerator is disposed.
        /// </summary>
        public IEnumerable<Tuple<Guid, Guid, PackagePersistenceContext>> GetContexts(SearchOptions options, DocumentFile file)
        {
            using (file.TrapPackageLoadingErrors(true))
            {
                foreach (var pkgId in options.SearchPackageIds)
                {
                    ((PersistableDocument)_Client.CurrentFile.Document).GetPackageInfo(pkgId);
                    var allSubPkgs = new List<Guid>() { Guid.Empty };
                    allSubPkgs.AddRange(file.Storage.GetSubPackageIds(pkgId));

                    foreach (var subPkgId in allSubPkgs)
                    {
                        var pkgCtx = file.LoadSinglePackageContext(pkgId, subPkgId);
                        if (pkgCtx != null)
                        {
                            yield return new Tuple<Guid, Guid, PackagePersistenceContext>(pkgId, subPkgId, pkgCtx);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces every hit across the selected packages of a file without raising events or
        /// using editors. Each changed package or sub-package is saved back to storage.
        /// </summary>
        public void ReplaceAll(SearchOptions options, string replaceText, DocumentFile file)
        {
            foreach (var entry in GetContexts(options, file))
            {
                var pkgCtx = entry.Item3;

                if (pkgCtx != null)
                {
                    // The hits are copied to a list before any text is changed, because the scan
                    // reads the block text lazily.
                    var matches = new List<SearchMatchInfo>(GetMatchesFromPackageContext(options, pkgCtx, entry.Item1, entry.Item2));

                    // Hits that overlap the previous kept hit in the same block are dropped, so
                    // each replaced span is distinct.
                    for (var k = 1; k < matches.Count; k++)
                    {
                        if (matches[k].MatchObject == matches[k - 1].MatchObject
                            && matches[k].TextStartIndex < matches[k - 1].TextStartIndex + matches[k - 1].TextLength)
                        {
                            matches.RemoveAt(k--);
                        }
                    }

                    for (var i = 0; i < matches.Count; i++)
                    {
                        var match = matches[i];
                        var textObj = (TextBlock)match.MatchObject;
                        var rtb = textObj as RichTextBlock;

                        var startIndex = match.TextStartIndex + GetTextIndexOffset(matches, i, replaceText);

                        // Rich text blocks are edited through their attributed string, which is
                        // then written back. Plain blocks are rebuilt from the text before and
                        // after the span.
                        if (rtb != null)
                        {
                            var axString = rtb.GetAttributedString(null);
                            axString.ReplaceText(startIndex, match.TextLength, replaceText);
                            rtb.SetAttributedString(axString);
                        }
                        else
                        {
                            var text = textObj.Text;
                            textObj.Text = text.Substring(0, startIndex) + replaceText + text.Substring(startIndex + match.TextLength);
                        }

                        // Flags the block's dictionary as replaced before the package is saved.
                        textObj.AssociatedDictionary["replaced"] = (Saveable)true;
                    }

                    // The whole package context is saved back as a gzip stream, and only when at
                    // least one hit was replaced.
                    if (matches.Count > 0)
                    {
                        using (var wrStrm = file.Storage.Create(entry.Item1, entry.Item2, "package").Gzip())
                        {
                            file.SavePackagePersistenceContext(pkgCtx, wrStrm);
                        }
                    }
                }
            }
        }
    }
}
