/*
 * Gives controllers helpers to build absolute URLs and to render a redirect page. The two routing
 * overloads get a relative path from Url.Action and pass it to the string overload, which puts the
 * current request's host URL from HostUrlFunctions in front of it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ValdeRo.Shared.Models;
using zalledor.Utils;
using System;
using ValdeRo.Model.NH;
using ValdeRo.Config;

namespace zalledor.Controllers
{
    public class BaseController : Controller
    {
        public string GetActionAbsoluteUrl(string actionName, string controllerName)
        {
            var actionPath = Url.Action(actionName, controllerName);
            return GetActionAbsoluteUrl(actionPath);
        }

        public string GetActionAbsoluteUrl(string actionName, string controllerName, object values)
        {
            var actionPath = Url.Action(actionName, controllerName, values);
            return GetActionAbsoluteUrl(actionPath);

        }

        /// <summary>
        /// The path is appended as is, so if Url.Action found no matching route and returned null,
        /// the result is just the host part.
        /// </summary>
        public string GetActionAbsoluteUrl(string actionPath)
        {
            var url = HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext) + actionPath;
            return url;
        }

        /// <summary>
        /// The target goes into ViewData "Url" and the optional metadata URL into "metadata" (empty
        /// by default), for the Redirect_GoContent view.
        /// </summary>
        public ActionResult DoContentRedirect(string redirectUrl, string metadataUrl = "")
        {
            ViewData["Url"] = redirectUrl;
            ViewData["metadata"] = metadataUrl;
            return View("Redirect_GoContent");
        }


    }
}
