/*
 * Marker requirement with no data. SubInstanceAuthorHandler meets it when the current user holds
 * the author cloud role on the SubInstance.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using ValdeRo.Model;
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Services.Interfaces;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Http;

namespace zalledor.Security;
class SubInstanceAuthorRoleRequirement : IAuthorizationRequirement
{
}
