using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using Quaratia.DocumentModel;
using Quaratia.DocumentModel.Edit;
using Quaratia.DocumentModel.Saving;
using Quaratia.DocumentModel.Settings;
using Quaratia.Linq;
using Quaratia.Platform;
using Quaratia.Platform.ObjectPersistanceContext;
using Quaratia.Platform.ObjectPersistanceContext.Annotations;
using Quaratia.Platform.Controls;
using Quaratia.Platform.Drawing;
using Quaratia.Platform.Component.Commands;
using Quaratia.Platform.Component.LinkableSearch;
using Quaratia.Platform.Component.Menus;
using Size = Quaratia.Platform.Drawing.Size;
using System.Threading.Tasks;

namespace Quaratia.Component
{
    /// <summary>
    /// Acceptable as a document model event sink (which is a form of command handler)
    /// </summary>
    public interface IClient
    {
        //
        // Outer Object, Inner Object
        //

        #region Events
        event EventHandler BeforeOuterObjectChanged;
        /// <summary>
        /// Raised after the outer object has been switched; BeforeOuterObjectChanged is raised
        /// first, so handlers can detach from the old object before they see the new one.
        /// </summary>
        event EventHandler OuterObjectChanged;
        event EventHandler OuterObjectNameChanged;
        /// <summary>
        /// Pairs with InnerObjectChanged in the same way, letting handlers release the old inner
        /// object before it is replaced.
        /// </summary>
        event EventHandler BeforeInnerObjectChanged;
        event EventHandler InnerObjectChanged;
        event EventHandler CurrentAnnotationViewChanged;
        /// <summary>
        /// Handlers receive cancellable arguments, so any one of them can keep the client open.
        /// </summary>
        event EventHandler<AxCancelEventArgs> BeforeClose;
        event EventHandler Closed;
        event EventHandler TextEditCapabilitiesChanged;
        #endregion

        /// <summary>
        /// Commands that apply to the whole client rather than to one component.
        /// </summary>
        CommandVault GlobalCommands { get; }
        void SetSingleKeyMode(bool singleKey);

        //
        // File management
        //

        IPackageCacheService CacheService { get; }

        /// <summary>
        /// The main DocumentFile in the client.
        /// </summary>
        DocumentFile CurrentFile { get; }

        /// <summary>
        /// Settings of the document loaded in this client.
        /// </summary>
        DocumentSettings DocumentSettings { get; }

        /// <summary>
        /// Returns the main document for the entire client. If more docuemnt packages need to be
        /// loaded, use the cache service directly.
        /// </summary>
        DesignDocument Document { get; }

        /// <summary>
        /// Gets the dpi of the document currently loaded in this client.
        /// </summary>
        double DocumentBaseDpi { get; }

        /// <summary>
        /// Gets the scaling factor of this client. Multiplying a size in document nunits by this will
        /// give the actual display size.
        /// </summary>
        double ContentScale { get; }

        /// <summary>
        /// Current workspace in view
        /// </summary>
        IWorkspace CurrentWorkspace { get; }

        /// <summary>
        /// Settable, so the rules for closing and opening documents can be swapped without changing
        /// the client.
        /// </summary>
        IFileSavingManager FileSavingManager { get; set; }
        /// <summary>
        /// Saves the packages of the given file again.
        /// </summary>
        void ResaveFilePackages(DocumentFile file);

        /// <summary>
        /// Opens a new, untitled document, closing the current one if necessary.
        /// </summary>
        void NewDocument(DesignDocumentType documentType, bool forGetStarted = false);

        /// <summary>
        /// Gets the default template file path. By default, Example.Document model API will open this file
        /// when a new document is requested.
        /// </summary>
        string DocumentTemplateFilePath { get; }

        /// <summary>
        /// Gets the default widget library template file apth. By default, Example.Document model API will open
        /// this file when a new widget library is requested.
        /// </summary>
        string WidgetLibraryDocumentTemplateFilePath { get; }

        /// <summary>
        /// Whether or not this client can process edits currently. If this is true, edits will not be performed against
        /// the document.
        /// </summary>
        bool IsOperationInProgress { get; }
        /// <summary>
        /// True while OpenOuterObject is switching the outer object.
        /// </summary>
        bool IsOpenOuterObjectInProgress { get; }
        /// <summary>
        /// Combines IsOperationInProgress and IsOpenOuterObjectInProgress for callers that must
        /// wait on either one.
        /// </summary>
        bool IsOpOrOpenInProgress { get; }
        /// <summary>
        /// Lets key and focus handling tell when a context menu is showing.
        /// </summary>
        bool IsContextMenuOpen { get; }

        /// <summary>
        /// Writes out any pending save work held in the saving buffer.
        /// </summary>
        void FlushSavingBuffer();

        /// <summary>
        /// The diagram that is currently focused
        /// </summary>
        Quaratia.DocumentModel.Diagram CurrentDiagram { get; }

        /// <summary>
        /// Collection of components in this client. Typically used for
        /// event wiring. When an object is added or removed, fire the
        /// appropriate event.
        /// 
        /// Send edits to active components, in order of being added
        /// </summary>
        CollectionWithEvents<IComponent> Components { get; }

        /// <summary>
        /// Collection of workspaces, currently only one. Used for menu
        /// command handling, edits and diagram UI
        /// </summary>
        CollectionWithEvents<IWorkspace> Workspaces { get; }

        /// <summary>
        /// The current folder in the document (e.g. "Sitemap", "Wireframes", a specific master folder), a button group, table or repeater,
        /// or annotation overview.
        /// </summary>
        PersistableObject OuterObject { get; }

        /// <summary>
        /// The current diagram in the document, annotation, or whatever text field has focus in the outer
        /// object.
        /// </summary>
        PersistableObject InnerObject { get; }

        /// <summary>
        /// Settable; changing it raises CurrentAnnotationViewChanged.
        /// </summary>
        AnnotationFieldView CurrentAnnotationView { get; set; }

        /// <summary>
        /// Diagram editor object for client
        /// </summary>
        object DiagramEditor { get; }

        #region Dialog Handling Members
        /// <summary>
        /// Raised before and after a dialog is shown, so listeners can suspend and resume their own
        /// handling while it is up.
        /// </summary>
        event EventHandler BeforeDialogShown;
        event EventHandler AfterDialogShown;
        #endregion

        //
        // OpenDocument, CommitOpenObject
        //

        /// <summary>
        /// The root controller for the client.
        /// </summary>
        Controller Controller { get; }

        /// <summary>
        /// Get and set the capabilities of this client, which also determines
        /// the modes of clientory into Wireframe, Annotation, Interaction and Widget
        /// library schemes.
        /// </summary>
        Capabilities Capabilities { get; set; }

        /// <summary>
        /// Opens a document. After this method completes, the View and AdornerView 
        /// properties will be non-null and ready to use.
        /// </summary>
        void OpenDocument(string filename, bool skipUpgradeWarning = false);

        /// <summary>
        /// Tool panels belonging to this client; like Components, it raises events when panels are
        /// added or removed.
        /// </summary>
        CollectionWithEvents<IToolBox> ToolBoxes { get; }

        /// <summary>
        /// Opens an editor with the forward diagram, or the annotation diagram, or
        /// or binds the interaction view to the status bar.
        /// </summary>
        void OpenOuterObject(Guid packageId, Guid objId = default(Guid), bool skipSave = false);

        /// <summary>
        /// Makes the given object the inner object, which raises BeforeInnerObjectChanged and then
        /// InnerObjectChanged.
        /// </summary>
        void SetInnerObject(PersistableObject obj);

        /// <summary>
        /// Runs searches across the document and reports each match.
        /// </summary>
        SearchController SearchController { get; }

        //
        // Contextual Menus, Status
        //

        /// <summary>
        /// Shows a context menu. Routes to the tab viewer when facepieces might be involved.
        /// </summary>
        void ShowContextMenu(MenuItem menu, Point location);

        //
        // Edits, undo, status
        //
        /// <summary>
        /// Gets the client state object
        /// </summary>
        ClientState GetClientState();

        /// <summary>
        /// Records an edit for undo under the given component; components are told apart by their
        /// UndoKey.
        /// </summary>
        void AddEdit(IComponent component, DocumentEdit edit);
        /// <summary>
        /// Drops undo points only for the given component; ClearPackageUndoPoints drops them for
        /// the listed packages.
        /// </summary>
        void ClearUndoPoints(IComponent component);
        void ClearPackageUndoPoints(IEnumerable<Guid> packageIds);

        /// <summary>
        /// Modifies the WorkingSetEdit status of the client.
        /// </summary>
        bool AllowEdit { get; set; }
        /// <summary>
        /// Read-only counterpart of AllowEdit that applies to the package now open.
        /// </summary>
        bool CanEditCurrentPackage { get; }

        /// <summary>
        /// With no argument, undo applies to the current context; an object can be passed to choose
        /// a target.
        /// </summary>
        void Undo(object objectForUndo = null);
        void Redo(object objectForRedo = null);

        //
        // Edit menu commands (undo/redo, cut/copy ,paste, etc)
        //

        bool Cut();
        /// <summary>
        /// Cut, Copy and Paste return false when the operation was not carried out.
        /// </summary>
        bool Copy();
        bool Paste();
        void Duplicate();
        void SelectAll();
        void Delete();

        /// <summary>
        /// Clears editors for the given active component; the optional arguments are passed on to
        /// ClearEditorsRequested handlers.
        /// </summary>
        void ClearEditors(IActiveComponent activeControl, AxClearEditorsEventArgs clearEventArg = null);
        void ClearNonControlledEditors(IActiveComponent activeHost = null);
        void ClearEditorsMaintainComponent();
        /// <summary>
        /// Reloads the current outer object; CommitOuterObject writes it back instead, and by
        /// default also clears all editors.
        /// </summary>
        void RefreshOuterObject();
        void CommitOuterObject(bool clearAllEditors = true);

        /// <summary>
        /// The rectangle of the selected objects, within the active object only
        /// </summary>
        Rect CurrentRectangle { get; }

        /// <summary>
        /// The window that hosts this client.
        /// </summary>
        IDocumentWindow Form { get; }
        bool IsCurrentFocus(Quaratia.Platform.WindowlessControls.WindowlessControl control);
        IActiveComponent ActiveComponent { get; }
        /// <summary>
        /// Kept separately from CloseClient, because some clients only hide their window when
        /// closed.
        /// </summary>
        bool IsClosed { get; }

        /// <summary>
        /// Closes the active document and performs any necessary cleanup logic. For some clients, this could just hide
        /// a main window and leave it open for when the client gets activated again. For others, this might close the
        /// application.
        /// </summary>
        void CloseClient();

        /// <summary>
        /// Adds a new widget library to the document
        /// </summary>
        bool AddLibrary(string libraryPath);

        /// <summary>
        /// Lets callers check for a library before calling AddLibrary.
        /// </summary>
        bool CheckIfLibraryPresent(string libraryPath);
        /// <summary>
        /// A null value removes the override, so the default edit-all behaviour applies again.
        /// </summary>
        void SetOverrideEditAllAdaptive(bool? value);
        string EditAllNotification { get; set; }

        /// <summary>
        /// Raised when the client has loaded.
        /// </summary>
        event EventHandler Load;
        Task StartPreviewServer();

        /// <summary>
        /// Allows the client to specify what should be done after an operation has been completed; e.g. update the Ribbon UI
        /// </summary>
        event EventHandler OperationCompleted;

        /// <summary>
        /// Clears all contolled editors in a client
        /// </summary>
        event EventHandler<AxClearEditorsEventArgs> ClearEditorsRequested;

        /// <summary>
        /// Starts watching for copies made outside the client.
        /// </summary>
        void ListenForExternalCopy();
        void TouchDocument();

        //
        // Set save/close status
        //
        void DoCurrentPackageDirty();
        /// <summary>
        /// Marks every page dirty; DoCurrentPackageDirty marks only the current package.
        /// </summary>
        void DoAllPagesDirty();
        bool HasUnsavedChanges { get; }

        /// <summary>
        /// Set this to true to just allow the client to quit completely, without any close check logic
        /// preventing the client from closing. Mainly used for utility apps that don't require the
        /// close/save functionality.
        /// </summary>
        bool ExitOnly { set; }

        /// <summary>
        /// Pass through incoming BIU requests to the QuaratiaRP application
        /// </summary>
        bool PassThroughBIU { get; set; }

        /// <summary>
        /// Raised when EditAllNotification changes.
        /// </summary>
        event EventHandler EditAllNotificationChanged;

        void LogProcessInfo(string value);
        void OpenNewClient(string filePath);
    }

    /// <summary>
    /// Implemented by parts that need to refresh after an operation finishes.
    /// </summary>
    public interface IClientOperationUpdater
    {
        void DoCompletionUpdate();
    }
}
