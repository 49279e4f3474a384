/*
 * Wraps an interaction case for the document API and keeps its parent event. GetActions lazily
 * builds a new RPAction for each action of the case, each linked back to this case.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Quaratia.Updates;
using Quaratia.Executor;
using PersistanceTypes = Quaratia.ObjectPersistanceContext;
using Quaratia.Document;
using Quaratia.DocumentModel.Interaction;
using System.Linq;

namespace Quaratia.DocumentAPI.Interactions
{
    public class RPCase : RPObject
    {
        private readonly RPEvent _ParentEvent;

        internal RPCase(IxCase ixCase, RPEvent e) : base(ixCase) { _ParentEvent = e; }

        internal IEnumerable<RPAction> GetActions()
        {
            return GetObjectTypedAs<IxCase>().GetActions().Select(a => new RPAction(a, this));
        }
    }
}
