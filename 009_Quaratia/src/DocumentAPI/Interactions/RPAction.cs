/*
 * Wraps an interaction action for the document API, keeping the case it came from and exposing the
 * action's type name to code inside the assembly.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Quaratia.Updates;
using Quaratia.Executor;
using PersistanceTypes = Quaratia.ObjectPersistanceContext;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Interaction;
using Quaratia.DocumentModel.Objects;
using Quaratia.Document;

namespace Quaratia.DocumentAPI.Interactions
{
    public class RPAction : RPObject
    {
        private readonly RPCase _ParentCase;

        internal RPAction(IxAction ixAction, RPCase c) : base(ixAction) { _ParentCase = c; }

        internal String TypeName { get { return GetObjectTypedAs<IxAction>().TypeName; } }
    }
}
