/*
 * Wraps an interaction event for the document API and converts between the public RPEventType and
 * the internal IxEventType. An RPEvent keeps its parent interaction, because the full description
 * comes from that interaction's tree map. It also yields RPCase wrappers for the event's cases,
 * each linked back to this event.
 */
using System;
using Quaratia.Constants;
using Quaratia.DocumentAPI.Interactions;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel;
using System.Collections;
using System.Collections.Generic;

namespace Quaratia.Document
{
    public class RPEvent : RPObject
    {
        private readonly RPInteraction _ParentInteraction;

        /// <summary>
        /// The parent interaction is kept because EventDescription builds its text through that
        /// interaction's tree map rather than from the event alone.
        /// </summary>
        internal RPEvent(IxEvent e, RPInteraction i) : base(e) { _ParentInteraction = i; }

        public RPEventType EventType { get { return GetObjectTypedAs<IxEvent>().EventType.ToRPEventType(); } }

        public String EventName { get { return GetObjectTypedAs<IxEvent>().EventTypeDescription; } }

        public String EventDescription
        {
            get
            {
                var e = GetObjectTypedAs<IxEvent>();
                return _ParentInteraction.GetObjectTypedAs<IxTreeMap>().GetFullEventDescription(e);
            }
        }

        internal IEnumerable<RPCase> GetCases()
        {
            var e = GetObjectTypedAs<IxEvent>();
            // Lazy: each enumeration creates new RPCase wrappers, so two passes give different
            // wrapper instances for the same case.
            foreach (IxCase c in e.GetCases())
                yield return new RPCase(c, this);
        }
    }

    static class RPEventFunctions
    {
        /// <summary>
        /// Maps six public event types one to one. Any other value, including Other, becomes
        /// IxEventType.None.
        /// </summary>
        internal static IxEventType ToIxEventType(this RPEventType type)
        {
            switch (type)
            {
                case RPEventType.OnClick:
                    return IxEventType.OnClick;
                case RPEventType.OnMouseOut:
                    return IxEventType.OnMouseOut;
                case RPEventType.OnMouseOver:
                    return IxEventType.OnMouseOver;
                case RPEventType.OnLoad:
                    // The public load event stands for the view-based page-load event, and
                    // ToRPEventType maps it back, so these six values round-trip.
                    return IxEventType.OnPageLoadViewBased;
                case RPEventType.OnKeyUp:
                    return IxEventType.OnKeyUp;
                case RPEventType.Raised:
                    return IxEventType.IxCustomEvent;
                default:
                    return IxEventType.None;
            }
        }

        /// <summary>
        /// Inverse of ToIxEventType for the six shared types. Every other internal type, such as
        /// None, collapses to Other, so those values cannot be recovered after conversion.
        /// </summary>
        internal static RPEventType ToRPEventType(this IxEventType type)
        {
            switch (type)
            {
                case IxEventType.OnClick:
                    return RPEventType.OnClick;
                case IxEventType.OnMouseOut:
                    return RPEventType.OnMouseOut;
                case IxEventType.OnMouseOver:
                    return RPEventType.OnMouseOver;
                case IxEventType.OnPageLoadViewBased:
                    return RPEventType.OnLoad;
                case IxEventType.OnKeyUp:
                    return RPEventType.OnKeyUp;
                case IxEventType.IxCustomEvent:
                    return RPEventType.Raised;
                default:
                    return RPEventType.Other;
            }
        }
    }
}
