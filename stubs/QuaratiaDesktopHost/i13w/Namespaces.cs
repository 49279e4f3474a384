// Stand-in for namespaces of the desktop application (not in this repository) that files of the
// Windows platform (010) import without using a type of them; each holds one marker so that the
// using directive resolves.
namespace Quaratia.Tools { internal static class ToolsNamespace { } }
namespace Quaratia.Components.Drawing { internal static class ComponentsDrawingNamespace { } }
namespace Quaratia.Model.Properties.Clipping { internal static class ClippingNamespace { } }
namespace Quaratia.Model.Properties.Model { internal static class PropertiesModelNamespace { } }
namespace Quaratia.Model.Properties.Shapes.Diagonals { internal static class DiagonalsNamespace { } }
namespace Quaratia.Models.Shapes.ObjectPersistence { internal static class ShapesObjectPersistenceNamespace { } }
namespace Quaratia.Client { internal static class ClientNamespace { } }
namespace Quaratia.Client.DiagramEditing { internal static class DiagramEditingNamespace { } }
namespace Quaratia.HashedImages { internal static class HashedImagesNamespace { } }
namespace Quaratia.InformationDriven.Core { internal static class InformationDrivenCoreNamespace { } }
namespace Quaratia.Utils.Drawing { internal static class UtilsDrawingNamespace { } }
namespace Quaratia.Platform.Services { internal static class ServicesNamespace { } }
namespace Quaratia.Platform.Services.Collections { internal static class ServicesCollectionsNamespace { } }
namespace Quaratia.Platform.Drawing.Text { internal static class DrawingTextNamespace { } }
namespace Quaratia.Platform.Drawing.Controls { internal static class DrawingControlsNamespace { } }
namespace Quaratia.Extensions { internal static class ExtensionsNamespace { } }
namespace Quaratia.Geometry { internal static class GeometryNamespace { } }
namespace Quaratia.Diagnostics { internal static class DiagnosticsNamespace { } }
namespace Quaratia.International { internal static class InternationalNamespace { } }
namespace Quaratia.UI { internal static class UINamespace { } }
namespace Quaratia.Platform.Configuration { internal static class ConfigurationNamespace { } }
namespace Quaratia.Platform.Component.DragDrop { internal static class ComponentDragDropNamespace { } }
namespace Quaratia.MathLib.Collections { internal static class MathLibCollectionsNamespace { } }
namespace Quaratia.Platform.ObjectPersistanceContext.Saving { internal static class SavingNamespace { } }
namespace Quaratia.Win32Wrapper.Dxgi { internal static class DxgiNamespace { } }
namespace Quaratia.Win32Wrapper.DirectWrite { internal static class DirectWriteNamespace { } }
namespace Quaratia.RichTextServices { internal static class RichTextServicesNamespace { } }
