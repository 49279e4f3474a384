using System.Threading.Tasks;
using System.Web;
using zalledor.Authentication;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;

namespace zalledor.Controllers
{
    public class RedirectController : BaseController
    {
        [AllowHttpOverride]
        [AllowReadOnlyMode]
        public IActionResult Go(string url)
        {
            // An outside address is followed only when routing set it (the https and prototype
            // domain redirects), never from the query string.
            if (!Url.IsLocalUrl(url) && !RouteData.Values.ContainsKey("url"))
                return BadRequest();
            return Redirect(url);
        }

        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [DisableViewResultOverride]
        public async Task<IActionResult> GoContent(string url, string metadataUrl = "")
        {
            // Unlike Go, an outside address given in the query string is accepted here, but only
            // if its host passes the allowed-hosts check.
            if (!Url.IsLocalUrl(url) && !await HostUrlFunctions.VerifyAllowedHostsAsync(Request, url))
                return BadRequest();
            return DoContentRedirect(url, metadataUrl);
        }

    }
}
