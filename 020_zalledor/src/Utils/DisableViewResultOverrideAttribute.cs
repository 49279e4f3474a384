/*
 * Empty marker filter; actions carrying it keep their views under
 * DisableViewResultFilterAttribute.
 */
using Microsoft.AspNetCore.Mvc.Filters;

namespace zalledor.Utils
{
    public class DisableViewResultOverrideAttribute : ActionFilterAttribute { }
}
