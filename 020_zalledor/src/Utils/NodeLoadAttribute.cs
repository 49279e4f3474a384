/*
 * Action filter that supplies the action's fsNode argument. It keeps a node that is already bound;
 * otherwise it resolves the folderId string argument to a FilesystemNode through the current
 * database session. The TypeFilterAttribute wrapper lets the container build the inner filter with
 * a DbSessionManager.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils
{
    public class NodeLoadAttribute : TypeFilterAttribute
    {
        public NodeLoadAttribute()
            : base(typeof(NodeLoadAttributeImpl))
        {
            // Order 105 makes this filter run before filters with a higher Order, such as
            // OrganizationLoadAttribute at 120.
            Order = 105;
        }

        private class NodeLoadAttributeImpl : ActionFilterAttribute
        {
            private readonly DbSessionManager _DbSessionManager;

            public NodeLoadAttributeImpl(DbSessionManager dbSessionManager)
            {
                Order = 105;
                _DbSessionManager = dbSessionManager;
            }

            private FilesystemNode GetNode(ActionExecutingContext context)
            {
  

                var args = context.ActionArguments;

                //using fsNode argument name
                if (args.TryGetValue("fsNode", out var fsNodeVal) && fsNodeVal is FilesystemNode fsNode)
                    return fsNode;

                if (!args.TryGetValue("folderId", out var folderIdVal) || folderIdVal is not string folderId)
                    return null;

                // The shortcut form is tried before a Guid, so a string that both parsers accept
                // resolves as a shortcut.
                if (ShortcutParameter.TryParse(folderId, out var urlParam))
                {
                    return FilesystemNode.GetFromTargetShortcut(urlParam, _DbSessionManager.Current());
                }
                else if (System.Guid.TryParse(folderId, out System.Guid folderIdObj))
                {
                    return FilesystemNode.GetNodeById(folderIdObj, _DbSessionManager.Current());
                }

                return null;
            }

            public override void OnActionExecuting(ActionExecutingContext filterContext)
            {
                try
                {
                    FilesystemNode fsNode = GetNode(filterContext);
                    // fsNode is always written, as null when nothing resolves, and any exception
                    // from the lookup also ends as null, so the action sees a missing node rather
                    // than an error.
                    filterContext.ActionArguments["fsNode"] = fsNode;
                }
                catch
                {
                    filterContext.ActionArguments["fsNode"] = null;
                }

                base.OnActionExecuting(filterContext);
            }
        }
    }
}
