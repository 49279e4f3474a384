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
            return Redirect(url);
        }

        [AllowHttpOverride]
        [AllowReadOnlyMode]
        [DisableViewResultOverride]
        public IActionResult GoContent(string url, string metadataUrl = "")
        {
            return DoContentRedirect(url, metadataUrl);
        }

    }
}
