using ValdeRo.Model.NH;
using Microsoft.AspNetCore.Authorization;
using System.Threading.Tasks;


namespace zalledor.Security;
class SubInstanceNotDeletedHandler : AuthorizationHandler<SubInstanceNotDeletedRequirement, SubInstance>
{
	/// <summary>
	/// Fails for a deleted sub-instance regardless of user.
	/// </summary>
	protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, SubInstanceNotDeletedRequirement requirement, SubInstance subInstance)
	{
		// This check always happens, because what if the subinstance is deleted and the httpcontext user is missing => we need to know that it is deleted!
		if (subInstance.DeletedOn == null)
		{
			context.Succeed(requirement);
		}

		return Task.CompletedTask;
	}
}
