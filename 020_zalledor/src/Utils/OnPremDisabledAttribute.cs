/*
 * Authorization filter that answers 404 Not Found for the marked controller or action when the
 * application runs on-premises.
 */
using ValdeRo.Config;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;

namespace zalledor.Utils
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class OnPremDisabledAttribute : Attribute, IAuthorizationFilter
    {
        public void OnAuthorization(AuthorizationFilterContext context)
        {
            if (AxConfig.ON_PREM)
            {
                // Setting Result short-circuits the pipeline, so the action never runs.
                context.Result = new NotFoundResult();
            }
        }
    }
}
