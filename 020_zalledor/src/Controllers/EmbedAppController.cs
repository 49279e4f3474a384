/*
 * Serves one view for every path under /app/embed, running each request through the embed security
 * middleware pipeline.
 */
using Quaratia.Cloud.Mailer.Templates;
using ValdeRo.Config;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;
using zalledor.Authentication;
using zalledor.Infrastructure;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using NHibernate;
using System;
using System.Collections.Concurrent;

namespace zalledor.Controllers
{
    [DisableViewResultOverride]
    [AllowReadOnlyMode]
    [Route("/app/embed")]
    [MiddlewareFilter<EmbedSecurityPipeline>]
    public class EmbedAppController : Controller
    {
        /// <summary>
        /// The catch-all path is not read; every sub-path returns the same view.
        /// </summary>
        [Route("{*path}")]
        public ActionResult Index()
        {
            return View();
        }
    }
}
