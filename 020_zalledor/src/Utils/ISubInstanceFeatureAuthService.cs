/*
 * Declares a filesystem access-error enum and a service whose four Enabled overloads answer for a
 * shortcut, a folder node, a filesystem or a sub-instance.
 */
using ValdeRo.Model.NH;

namespace zalledor.Utils
{
    public enum FilesystemAccessError
    {
        None,
        ViewOnlyFilesystem,
        FilesystemAccessError
    }
}

namespace zalledor.Services
{
    public interface ISubInstanceFeatureAuthService
    {
        public bool Enabled(ShortcutKey shortcut);
        public bool Enabled(FilesystemNode fsFolder);
        public bool Enabled(Filesystem fs);

        public bool Enabled(SubInstance subInstance);
    }
}
