using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Http;

namespace zalledor.Services
{
    /// <summary>
    /// Options that control how the ChangePrototypeInfo() common path handles the update.
    /// </summary>
    public class ChangePrototypeInfoOperationOptions
    {
        /// <summary>
        /// The shortcut key of the prototype that needs to be changed.
        /// </summary>
        public required ShortcutKey ShortcutKey { get; set; }

        /// <summary>
        /// The user making the changes to the prototype.
        /// </summary>
        public required User CurrentUser { get; set; }

        /// <summary>
        /// The SSO response of the user changing the prototype.
        /// </summary>
        public required SsoResponse SsoResponse { get; set; }

        /// <summary>
        /// The request to update the ShortcutKey's prototype attributes.
        /// </summary>
        public required IUpdateShortcutRequest Request { get; set; }

        /// <summary>
        /// If provided the file to be uploaded as part of the change.
        /// </summary>
        public IFormFile? FileToUpload { get; set; }

        /// <summary>
        /// If true, the request is coming from the RP desktop application and not from the web.
        /// </summary>
        public bool FromQuaratiaRp { get; set; }
    }
}
