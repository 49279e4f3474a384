/*
 * Action filter that, when an action receives a non-empty filesystemId argument, looks the
 * filesystem up by that GUID and stores it in the action's filesystem argument.
 * TypeFilterAttribute builds the inner implementation through dependency injection, which supplies
 * the DbSessionManager whose current session is used for the lookup.
 */
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils
{
    public class FilesystemLoadAttribute : TypeFilterAttribute
    {
        public FilesystemLoadAttribute() : base(typeof(FilesystemLoadAttributeImpl))
        {
            // The wrapper and the implementation both use Order 110. Filters with lower Order
            // values run their executing step earlier.
            Order = 110;
        }

        private class FilesystemLoadAttributeImpl : ActionFilterAttribute
        {
            private readonly DbSessionManager _DbSessionManager;

            public FilesystemLoadAttributeImpl(DbSessionManager dbSessionManager)
            {
                Order = 110;
                _DbSessionManager = dbSessionManager;
            }

            public override void OnActionExecuting(ActionExecutingContext filterContext)
            {
                filterContext.ActionArguments.TryGetValue("filesystemId", out var keyObj);
                // The argument must be a string or absent, because any other type makes this cast
                // throw.
                string? key = (string?)keyObj;
                if (!string.IsNullOrEmpty(key))
                {
                    // Load Filesystem from database and put in filterContext if it is not there already
                    filterContext.ActionArguments.TryGetValue("filesystem", out var filesystemObj);
                    Filesystem? filesystem = (Filesystem?)filesystemObj;
                    // An argument that is already bound and has its User loaded is kept. Otherwise
                    // it is reloaded, for example when it was bound with a null User.
                    if (filesystem == null || filesystem.User == null)
                    {
                        // Lookup by filesystem guid
                        try
                        {
                            // A malformed GUID or any lookup exception sets the argument to null
                            // rather than failing the request.
                            filesystem = Filesystem.GetFilesystemByGuid(Guid.Parse(key), _DbSessionManager.Current());
                        }
                        catch
                        {
                            filesystem = null;
                        }

                        // Always load the filesystem because it may not be in the ActionArguments even if it is not null
                        filterContext.ActionArguments["filesystem"] = filesystem;
                    }
                }
                base.OnActionExecuting(filterContext);
            }
        }
    }
}
