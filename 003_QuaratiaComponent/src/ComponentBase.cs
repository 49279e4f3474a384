/*
 * Base class for components bound to a client. Changing the Client property fires unbind and bind
 * hooks. The document type and the undo key are both read through that client.
 */
using System;
using Quaratia.Platform;

namespace Quaratia.Component
{
    public abstract class ComponentBase : IComponent
    {
        protected ComponentBase()
        {
            Resources = new Platform.Component.ComponentResources();
        }

        private IClient _Client;
        protected virtual void OnBeforeClientUnBound(EventArgs e)
        {
        }

        protected virtual void OnClientBound(EventArgs e)
        {
        }

        /// <summary>
        /// Assigning the same client does nothing. On a change, the unbind hook runs while the old
        /// client is still set, and the bind hook runs after the new one is stored, so setting null
        /// only unbinds.
        /// </summary>
        public virtual IClient Client
        {
            get { return _Client; }
            set
            {
                if (_Client != value)
                {
                    if (_Client != null)
                    {
                        OnBeforeClientUnBound(EventArgs.Empty);
                    }
                    _Client = value;
                    if (_Client != null)
                    {
                        OnClientBound(EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Returns Interactive when no client or document is bound. Otherwise the document must be
        /// a PersistableDocument, or the cast throws.
        /// </summary>
        public Platform.ObjectPersistanceContext.DesignDocumentType CurrentDocumentType
        {
            get
            {
                if (Client != null && Client.Document != null)
                    return ((Platform.ObjectPersistanceContext.PersistableDocument)Client.Document).DocumentType;
                else
                    return Platform.ObjectPersistanceContext.DesignDocumentType.Interactive;
            }
        }

        public virtual Platform.Component.ComponentResources Resources { get; }

        /// <summary>
        /// Needs a bound client, and reads the key from its current workspace viewed as a
        /// component.
        /// </summary>
        public virtual Guid UndoKey
        {
            get { return ((IComponent)Client.CurrentWorkspace).UndoKey; }
        }

        public virtual bool CanUndo
        {
            get { return true; }
        }

        public virtual bool CanRedo
        {
            get { return true; }
        }
    }
}
