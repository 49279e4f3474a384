/*
 * Authorization filter that answers 404 Not Found for the marked controller or action unless the
 * application runs on-premises.
 */
using ValdeRo.Config;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace zalledor.Utils
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class OnPremOnlyAttribute : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (!AxConfig.ON_PREM)
            {
                context.Result = new NotFoundResult();
            }
        }
    }
}
