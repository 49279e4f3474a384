using ValdeRo.Shared.Models;
using Microsoft.AspNetCore.Authorization;
using System.Linq;

namespace zalledor.Security;

public class OrganizationAuthorizationErrorUtils
{
	/// <summary>
	/// Maps a failed result to one code with the same precedence: freemium limits, then role, then
	/// seat. A failure of only SubInstanceNotDeletedRequirement yields None.
	/// </summary>
	public static RpErrorTypes GetErrorType(AuthorizationResult result)
	{
		if (result.Succeeded)
		{
			return RpErrorTypes.None;
		}

		var failedRequirements = result.Failure!.FailedRequirements.ToList();

		// 1. FIRST: Check Freemium restrictions
		// Even if the user is an author, they might be blocked by account limits
		if (failedRequirements.Any(r => r is SubInstanceFreemiumOverageRequirement))
			return RpErrorTypes.CloudPlusRequired;

		// 2. SECOND: Check Role (Author vs Member/Not Found)
		if (failedRequirements.Any(r => r is SubInstanceAuthorRoleRequirement))
			return RpErrorTypes.CloudAuthorRoleRequired;

		// 3. THIRD: Check Seats (Paywall/Seat Check)
		if (failedRequirements.Any(r => r is SubInstanceAuthorSeatAssignedRequirement))
			return RpErrorTypes.CloudAuthorSeatRequired;

		return RpErrorTypes.None;
	}

}
