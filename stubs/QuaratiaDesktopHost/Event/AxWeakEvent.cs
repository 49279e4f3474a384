// Stand-in for the desktop application's event helper, Quaratia.Event.AxWeakEvent (not in this
// repository): keeps its handlers and calls them in the order they were added. The stand-in holds
// every handler strongly, whatever the second argument of Add says.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Quaratia.Event
{
    public partial class AxWeakEvent<T> where T : EventArgs
    {
        private readonly List<Delegate> _Handlers = new List<Delegate>();

        public void Add(Delegate handler, bool weak)
        {
            _Handlers.Add(handler);
        }

        public void Remove(Delegate handler)
        {
            _Handlers.Remove(handler);
        }

        public void Invoke(object sender, T e)
        {
            foreach (var handler in _Handlers.ToArray())
            {
                try
                {
                    handler.DynamicInvoke(sender, e);
                }
                catch (TargetInvocationException ex)
                {
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                }
            }
        }
    }

    public partial class AxWeakEvent : AxWeakEvent<EventArgs>
    {
    }
}
