/*
 * Re-runs a sub-instance's license check at most about once a day, triggered by the actions it
 * decorates. Before the action, the inner filter finds the sub-instance from an organization,
 * filesystem, filesystem-node or shortcut-key argument. If its last check is missing or a day old,
 * it reloads the sub-instance on the write session, calls ILicenseUtil.LicenseCheck and stamps
 * LastLicenseCheck. Errors are logged, and the action always runs afterwards.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using NHibernate;
using Log = ValdeRo.Utility.Log;

namespace zalledor.Utils;

/// <summary>
///     An action filter attribute for verifying license status.<br />
///     Uses a read-write session, perform changes cautiously!
/// </summary>
public class LicenseCheckAttribute : TypeFilterAttribute
{
    public LicenseCheckAttribute()
        : base(typeof(LicenseCheckAttributeImpl))
    {
        Order = 312;
    }

    private class LicenseCheckAttributeImpl : ActionFilterAttribute
    {
        private readonly DbSessionManager _DbSessionManager;
        private readonly ILicenseUtil _LicenseUtil;

        public LicenseCheckAttributeImpl(
            DbSessionManager dbSessionManager,
            ILicenseUtil licenseUtil)
        {
            Order = 312;
            _DbSessionManager = dbSessionManager;
            _LicenseUtil = licenseUtil;
        }

        public override async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // The check never blocks: it completes or logs before next is called, whatever the
            // outcome.
            await AttemptLicenseCheck(context);
            await next();
        }

        private async Task AttemptLicenseCheck(ActionExecutingContext context)
        {
            // Read-only mode skips the check, since a check writes LastLicenseCheck.
            if (AxConfig.Current.ReadOnlyMode)
            {
                return;
            }

            var subInstance = GetSubInstance(context);
            if (subInstance == null)
            {
                return;
            }

            if (ShouldCheck(subInstance))
            {
                var session = _DbSessionManager.CurrentWrite();
                // Reloaded on the write session because the lookups below use
                // _DbSessionManager.Current(), and the LastLicenseCheck change must land on the
                // entity loaded through CurrentWrite.
                var subInstanceWrite = SubInstance.GetSubInstanceByGuid(subInstance.Id, session);

                try
                {
                    await _LicenseUtil.LicenseCheck(subInstanceWrite);
                    // Stamped only after a successful check, so a failing one is retried on the
                    // next matching request.
                    subInstanceWrite.LastLicenseCheck = DateTime.UtcNow;
                }
                catch (Exception e)
                {
                    Log.Error($"Error while checking license for subInstance: {subInstanceWrite.DisplayName} with {subInstanceWrite.Id} Id", e);
                }
            }
        }

        private SubInstance? GetSubInstance(ActionExecutingContext context)
        {
            // The first argument that resolves wins, in this order; when none match, the check is
            // skipped.
            return
                GetFromOrganization(context) ??
                GetFromFilesystem(context) ??
                GetFromFsNode(context) ??
                GetFromShortcut(context);
        }

        private static SubInstance? GetFromOrganization(ActionExecutingContext context)
        {
            if (context.ActionArguments.TryGetValue("organization", out var org) && org is SubInstance subInstance)
            {
                return subInstance;
            }

            return null;
        }

        private SubInstance? GetFromFilesystem(ActionExecutingContext context)
        {
            if (context.ActionArguments.TryGetValue("filesystem", out var fs) && fs is Filesystem filesystem)
            {
                return SubInstance.GetSubInstanceByGuid(filesystem.SubInstanceId, _DbSessionManager.Current());
            }

            return null;
        }

        private SubInstance? GetFromFsNode(ActionExecutingContext context)
        {
            if (context.ActionArguments.TryGetValue("fsNode", out var node) && node is FilesystemNode fsNode)
            {
                return SubInstance.GetSubInstanceByGuid(fsNode.Filesystem.SubInstanceId, _DbSessionManager.Current());
            }

            return null;
        }

        private SubInstance? GetFromShortcut(ActionExecutingContext context)
        {
            if (context.ActionArguments.TryGetValue("shortcutKey", out var key) &&
                key is ShortcutKey shortcutKey)
            {
                // A shortcut key without a user yields no sub-instance, so those requests are not
                // checked.
                if (shortcutKey.User == null) // is team project
                {
                    return null;
                }

                return SubInstance.GetSubInstanceByGuid(shortcutKey.SubInstanceId, _DbSessionManager.Current());
            }

            return null;
        }

        private static bool ShouldCheck(SubInstance subInstance)
        {
            // The AXSHARE_SUBINSTANCE_ID sub-instance is never checked.
            if (subInstance.Id == SubInstance.AXSHARE_SUBINSTANCE_ID)
            {
                return false;
            }

            // The null test is needed because comparing a null DateTime? with <= is false; a check
            // 25 hours ago or one never done returns true, a check 2 hours ago returns false.
            return subInstance.LastLicenseCheck <= DateTime.UtcNow.AddDays(-1) || subInstance.LastLicenseCheck == null;
        }
    }
}
