/*
 * Event data carrying one SearchMatchInfo, which is either a real hit or a NotFound or Finish
 * marker.
 */
using System;

namespace Quaratia.Component
{
    public class SearchMatchEventArgs : EventArgs
    {
        public SearchMatchEventArgs(SearchMatchInfo matchInfo)
        {
            MatchInfo = matchInfo;
        }

        public SearchMatchInfo MatchInfo { get; }
    }
}
