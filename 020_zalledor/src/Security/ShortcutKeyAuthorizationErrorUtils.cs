/*
 * Maps a failed shortcut-key authorization result to a single error type. It checks freemium
 * limits first, then author role, then seat, so the first matching category wins even when several
 * requirements failed.
 */
using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using System.Linq;

namespace zalledor.Security;

public class ShortcutKeyAuthorizationErrorUtils
{
	public static RpErrorTypes GetErrorType(AuthorizationResult result)
	{
		if (result.Succeeded)
		{
			return RpErrorTypes.None;
		}

		var failedRequirements = result.Failure!.FailedRequirements.ToList();

		// Freemium limits are first
		if (failedRequirements.Any(r =>
			r is ShortcutKeyFreemiumOverageRequirement ||
			r is ShortcutKeyFreemiumFutureOverageRequirement ||
			r is ShortcutKeyFreemiumConvertRequirement))
			return RpErrorTypes.CloudPlusRequired;

		// Role check:
		if (failedRequirements.Any(r =>
			r is ShortcutKeySubInstanceAuthorRoleRequirement))
			return RpErrorTypes.CloudAuthorRoleRequired;

		// Seat check comes last:
		if (failedRequirements.Any(r =>
			r is ShortcutKeySubInstanceAuthorSeatAssignedRequirement))
			return RpErrorTypes.CloudAuthorSeatRequired;

		// A failure only in requirements not listed above falls through to None, even though the
		// result did not succeed.
		return RpErrorTypes.None;
	}
}
