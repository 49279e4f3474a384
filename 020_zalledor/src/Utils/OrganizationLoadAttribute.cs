/*
 * Action filter that fills the action's organization argument with the SubInstance whose Guid is
 * given in organizationId, using the current database session; the TypeFilterAttribute wrapper
 * lets the container supply DbSessionManager.
 */
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;


namespace zalledor.Utils
{
    public class OrganizationLoadAttribute : TypeFilterAttribute
    {
        public OrganizationLoadAttribute()
            : base(typeof(OrganizationLoadAttributeImpl))
        {
            // Order 120 places this filter after filters with a lower Order, such as
            // NodeLoadAttribute at 105.
            Order = 120;
        }

        private class OrganizationLoadAttributeImpl : ActionFilterAttribute
        {
            private readonly DbSessionManager _DbSessionManager;
            public OrganizationLoadAttributeImpl(DbSessionManager dbSessionManager)
            {
                Order = 120;
                _DbSessionManager = dbSessionManager;
            }

            public override void OnActionExecuting(ActionExecutingContext filterContext)
            {
                string organizationId;
                filterContext.ActionArguments.TryGetValue("organizationId", out object organizationIdObj);
                // A missing argument gives null and skips the lookup, while a non-string value
                // makes this cast throw.
                organizationId = (string)organizationIdObj;

                if (!string.IsNullOrEmpty(organizationId))
                {
                    filterContext.ActionArguments.TryGetValue("organization", out object organizationObj);
                    SubInstance organization = (SubInstance)organizationObj;

                    // An organization that is already bound is kept; only a null one is looked up.
                    if (organization == null)
                    {
                        try
                        {
                            organization = SubInstance.GetSubInstanceByGuid(Guid.Parse(organizationId), _DbSessionManager.Current(), false);
                        }
                        catch
                        {
                            // A Guid that does not parse, or a lookup that fails, leaves
                            // organization null instead of failing the request.
                            organization = null;
                        }


                        filterContext.ActionArguments["organization"] = organization;
                    }
                }

                base.OnActionExecuting(filterContext);
            }
        }
    }
}
