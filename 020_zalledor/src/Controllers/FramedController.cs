/*
 * Returns the domains this action reports as trusted: the configured prototype-site domain and the
 * current host's secure URL.
 */
using zalledor.Authentication;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Mvc;
using NHibernate;
using System.Web;
using Newtonsoft.Json;
using ValdeRo.Config;
using System.Collections.Generic;
using System.Linq;
using ValdeRo.Shared.Models;
using zalledor.Services;
using zalledor.Utils;

namespace zalledor.Controllers;

public class FramedController : BaseController
{
    [AllowHttpOverride]
    [AllowReadOnlyMode]
    public ActionResult<List<string>> GetTrustedDomains()
    {
        // Duplicates are merged and null or empty entries dropped, so the list may hold zero, one
        // or two entries.
        var urls = new List<string>
        {
            AxConfig.Current.AxSitesPrototypeDomain,
            HostUrlFunctions.GetCurrentAxShareHostSecureUrl(HttpContext)
        }.Distinct().Where(url => !string.IsNullOrEmpty(url)).ToList();

        return urls;
    }
}
