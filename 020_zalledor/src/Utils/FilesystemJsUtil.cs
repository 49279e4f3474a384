/*
 * Maps a Filesystem entity to its FilesystemJs transfer object, copying ids, flags, dates and
 * types field by field.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;

namespace zalledor.Utils
{
    public class FilesystemJsUtil
    {
        public static FilesystemJs FromFilesystem(Filesystem filesystem)
        {
            // A null Name marks the default workspace: it then shows DEFAULT_WORKSPACE_NAME and
            // sets IsDefaultFs. filesystem.User must be loaded, because its Id is read.
            return new FilesystemJs
            {
                DisplayName = filesystem.Name ?? Filesystem.DEFAULT_WORKSPACE_NAME,
                IsDefaultFs = filesystem.Name == null,
                FilesystemId = filesystem.Id,
                OwnerId = filesystem.User.Id,
                HttpsOnly = filesystem.HttpsOnly,
                UserViewOnly = filesystem.UserViewOnly,
                IsArchived = filesystem.IsArchived,
                SubInstanceId = filesystem.SubInstanceId,
                CreatedOn = filesystem.CreatedOn,
                DefaultMappingType = filesystem.DefaultMappingType,
                FilesystemType = filesystem.Type
            };
        }
    }
}
