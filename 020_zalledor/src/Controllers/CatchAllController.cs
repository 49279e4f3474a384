/*
 * Handles requests that match no other route. Account-service-only setups redirect to the
 * SsoId.Quaratia URL, and all others get the not-found view.
 */
using ValdeRo.Config;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using ValdeRo.Shared.Models;

namespace zalledor.Controllers
{
    public class CatchAllController : Controller
    {
        public ActionResult Index()
        {
            if (AxConfig.Current.AccountServiceOnly)
            {
                return Redirect(SsoId.Quaratia.ToUrl(HttpContext));
            }
            return View("Show_NotFound");
        }
    }
}
