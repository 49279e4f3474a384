// Stand-in for the desktop application's document model (not in this repository): settings, edit,
// client state and cache types that the component contracts name; no behaviour of their own.
namespace Quaratia.DocumentModel
{
    public partial class ClientState
    {
    }

    public partial interface IPackageCacheService
    {
    }
}

namespace Quaratia.DocumentModel.Settings
{
    public partial class DocumentSettings
    {
    }
}

namespace Quaratia.DocumentModel.Edit
{
    public partial class DocumentEdit
    {
    }
}

namespace Quaratia.Linq
{
    public partial class CollectionWithEvents<T>
    {
    }
}

namespace Quaratia.Platform.ObjectPersistanceContext.Annotations
{
    public partial class AnnotationFieldView
    {
    }
}
