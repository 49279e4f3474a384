// Stand-in for namespaces of the desktop application (not in this repository) that the document API
// imports without using anything from them; one empty class each lets those using directives
// resolve.
namespace Quaratia.Updates { public static partial class NamespaceMarker { } }
namespace Quaratia.Executor { public static partial class NamespaceMarker { } }
namespace Quaratia.Executor.Emulation { public static partial class NamespaceMarker { } }
namespace Quaratia.Executor.EmulatedActions { public static partial class NamespaceMarker { } }
namespace Quaratia.Executor.Errors { public static partial class NamespaceMarker { } }
namespace Quaratia.ObjectPersistanceContext { public static partial class NamespaceMarker { } }
namespace Quaratia.Platform.View { public static partial class NamespaceMarker { } }
namespace Quaratia.Platform.Formatting { public static partial class NamespaceMarker { } }
namespace Quaratia.DocumentModel.Composite { public static partial class NamespaceMarker { } }
namespace Quaratia.DocumentModel.Objects.Composite { public static partial class NamespaceMarker { } }
namespace Quaratia.DocumentModel.Objects.Components { public static partial class NamespaceMarker { } }
namespace Quaratia.DocumentAPI.Internal { public static partial class NamespaceMarker { } }
namespace Quaratia.DocumentModel.Constants { public static partial class NamespaceMarker { } }
