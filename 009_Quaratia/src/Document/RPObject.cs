using Quaratia.Platform.ObjectPersistanceContext;

namespace Quaratia.Document
{
    public partial class RPObject
    {
        /// <summary>
        /// The wrapped model object as T, or null when it is not a T.
        /// </summary>
        internal T GetObjectTypedAs<T>() where T : class
        {
            return WrappedObject as T;
        }
    }
}
