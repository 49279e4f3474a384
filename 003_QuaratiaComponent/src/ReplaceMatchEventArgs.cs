/*
 * Event data that hands one ReplaceInfo to handlers of SearchController's ReplaceMatch event.
 */
using System;

namespace Quaratia.Component
{
    public class ReplaceMatchEventArgs : EventArgs
    {
        public ReplaceMatchEventArgs(ReplaceInfo info)
        {
            ReplaceInfo = info;
        }

        public ReplaceInfo ReplaceInfo { get; }
    }
}
