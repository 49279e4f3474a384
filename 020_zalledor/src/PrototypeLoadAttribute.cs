/*
 * Runs as an action filter before an action and turns a "shortcut" string argument into a
 * ShortcutKey argument when the action has not already bound a key with a User. The string is
 * parsed with ShortcutParameter.TryParse, and the key is looked up with the current database
 * session from the injected DbSessionManager. The shortcut, the resolved key and a
 * skipShortcutAuth flag are written back into ActionArguments, so the action receives the
 * rewritten values.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor;

/// <summary>
/// Wrapping the private filter in TypeFilterAttribute lets ASP.NET Core build it through dependency
/// injection, which supplies DbSessionManager.
/// </summary>
public class PrototypeLoadAttribute : TypeFilterAttribute
{
    public PrototypeLoadAttribute()
        : base(typeof(PrototypeLoadAttributeImpl))
    {
        Order = 100;
    }

    private class PrototypeLoadAttributeImpl : ActionFilterAttribute
    {
        private readonly DbSessionManager _DbSessionManager;

        public PrototypeLoadAttributeImpl(DbSessionManager dbSessionManager)
        {
            Order = 100;
            _DbSessionManager = dbSessionManager;
        }

        public override void OnActionExecuting(ActionExecutingContext filterContext)
        {
            filterContext.ActionArguments.TryGetValue("shortcut", out var shortcutObj);
            // The argument must be a string or absent; the direct cast lets any other bound type
            // throw.
            String? shortcut = (String?)shortcutObj;
            if (!String.IsNullOrEmpty(shortcut))
            {
                filterContext.ActionArguments.TryGetValue("shortcutKey", out var shortcutKeyObj);
                var shortcutKey = (ShortcutKey?)shortcutKeyObj;
                // A key that is already bound and has a User is kept as is; only a missing key, or
                // one without a User, is looked up again.
                if (shortcutKey == null || shortcutKey.User == null)
                {
                    if (ShortcutParameter.TryParse(shortcut, out var paramInfo))
                    {
                        shortcutKey = ShortcutKey.GetFromShortcut(paramInfo, _DbSessionManager.Current());
                    }
                    else
                    {
                        shortcutKey = null;
                    }

                    // skipShortcutAuth is false only when a key was resolved; a failed parse or
                    // lookup leaves the action with a null key and the flag set to true.
                    if (shortcutKey != null)
                    {
                        filterContext.ActionArguments["shortcut"] = shortcut;
                        filterContext.ActionArguments["shortcutKey"] = shortcutKey;
                        filterContext.ActionArguments["skipShortcutAuth"] = false;
                    }
                    else
                    {
                        filterContext.ActionArguments["skipShortcutAuth"] = true;
                        filterContext.ActionArguments["shortcutKey"] = null;
                    }
                }
            }

            base.OnActionExecuting(filterContext);
        }
    }
}
