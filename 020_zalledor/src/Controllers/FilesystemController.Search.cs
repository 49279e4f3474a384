/*
 * Searches the organization filesystem of the sub-instance that the requested filesystem belongs
 * to, and returns matching nodes as JSON with path, last-modified time, type and name. The current
 * user's accepted shares are loaded once and reused by every view-permission check. When
 * assigneeFilter is given, a separate search matches nodes whose target shortcut is assigned to
 * one of the listed ids and returns a plain array. Otherwise SearchByQueryV2 results are filtered
 * by permission, limited by depth, trimmed to a starting node and returned with paging totals.
 */
using ValdeRo.Model.NH;
using ValdeRo.Config.Utils;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Security;
using zalledor.Services;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using NHibernate;

namespace zalledor.Controllers;

public partial class FilesystemController : BaseController
{
    [HttpGet]
    [IsJson]
    [AllowReadOnlyMode]
    [Authentication(AuthenticationRole.AuthenticateOnly)]
    [AuthorizeFilesystem("Filesystem.Read")]
    [Route("/users/{user?}/filesystem/search")]
    public async Task<ActionResult> Search(
        User user,
        Filesystem filesystem,
        string query = "",
        int limit = 20,
        Guid? ancestorId = null,
        Guid? startingPointNodeId = null,
        string detailedResults = "",
        string forAllAncestors = "",
        string requireSqlSearchResults = "false",
        Guid[]? assigneeFilter = null)
    {
        var session = _DbSessionManager.Current();
        var currentUser = HttpContext.GetCurrentUser();
        // The current user's accepted shares, loaded once for every permission check below.
        var acceptedUserMappings = currentUser is null ? null : SharedFilesystemMapping.GetAcceptedUserSharedFilesystems(currentUser, session);
        // The search always runs over the organization filesystem rather than the routed
        // filesystem itself; a missing sub-instance leads to the Fail response below.
        var organization = SubInstance.GetSubInstanceByGuid(filesystem.SubInstanceId, session);
        var organizationFilesystem = organization is null ? null : await _FilesystemService.GetOrCreateOrganizationFilesystem(organization);
        // Should never be null, because we perform an explicit authorization check
        // to ensure that the filesystem is owned by the user or is an Organization filesystem
        // but let's be safe.
        if (organizationFilesystem is null)
        {
            return Json(ResponseObject.Fail);
        }

        if (assigneeFilter != null)
        {
            var assigneeResults = await FilesystemNode.SearchByQuery(query, organizationFilesystem, limit,
                f => f.TargetShortcut?.Assignee != null && assigneeFilter.Contains(f.TargetShortcut.Assignee.Id), session);

            // Nodes that are trashed or inside a trashed folder, nodes without a filesystem and
            // nodes whose filesystem the user or a link cannot view are dropped after the query,
            // so fewer than limit items can come back.
            assigneeResults = assigneeResults
                .Where(f => !f.IsTrashedOrHasAncestorTrashed
                && f.Filesystem != null
                && f.Filesystem.CanUserOrAnyoneWithLinkViewContent(currentUser, acceptedUserMappings, session)).ToList();

            return Json(assigneeResults.Select(f => new
            {
                path = f.GetPath(),
                lastModified = f.LastModified,
                type = f.Type,
                name = f.Name
            }));
        }

        // The flags arrive as strings and count only when they are exactly "true"; "True" or "1"
        // leaves them off.
        var queryResults = await FilesystemNode.SearchByQueryV2(query, organizationFilesystem, limit, session, ancestorId: ancestorId, findSequence: forAllAncestors == "true", requireSqlSearchResults: requireSqlSearchResults == "true", includeContent: true);

        //"Limit" is actually "limit + offset
        var limitPlusOffset = limit;
        // With an ancestor and an offset, the limit used for moreResults becomes the page size:
        // limit 20 with offset 5 gives 15.
        if (queryResults?.Offset > 0 && ancestorId != null)
        {
            limit = limitPlusOffset - queryResults.Offset.Value;
        }

        // restrictToDepth is true unless ancestorId is Guid.Empty, and that includes when it is
        // null; the trim point is startingPointNodeId when given, else ancestorId.
        var trimmedResult = queryResults?
            .FilterFileNodes(currentUser?.Id, acceptedUserMappings, session)
            .LimitResults(restrictToDepth: ancestorId != Guid.Empty, trim: startingPointNodeId == null ? ancestorId : startingPointNodeId);

        var results = trimmedResult?.result;

        if (ancestorId is not null)
        {
            // Keeps only nodes that have the requested ancestor in their ancestor list.
            results = results?.Where(r => r.AncestorsList.Contains((Guid)ancestorId)).ToList();
        }

        if (queryResults is not null)
        {
            // A non-null queryResults means the chain above ran, so trimmedResult carries a value.
            var maxMatches = trimmedResult!.Value.maxMatches;
            // Paths are made relative to startingPointNodeId, else to a non-empty ancestorId, else
            // left full.
            return Json(
                new
                {
                    results = results?.Select(f => new
                    {
                        path = f.GetPath(startingPointNodeId.HasValue ? (Guid)startingPointNodeId : ancestorId is not null && ancestorId != Guid.Empty ? (Guid)ancestorId : null),
                        lastModified = f.LastModified,
                        type = f.Type,
                        name = f.Name
                    }),
                    moreResults = FilesystemNode.HasMoreResults(results?.Count ?? 0, limit, maxMatches),
                    numOfTotalResults = maxMatches,
                    sqlSearchUsed = queryResults.SqlSearchUsed
                }
            );
        }
        else
        {
            // Without query results there is no match count or SQL flag, so only a results field
            // is sent.
            return Json(
                new
                {
                    results = results?.Where(r => r.Filesystem?.CanUserOrAnyoneWithLinkViewContent(currentUser, acceptedUserMappings, session) == true && !r.IsTrashedOrHasAncestorTrashed).Select(f => new
                    {
                        path = f.GetPath(ancestorId),
                        lastModified = f.LastModified,
                        type = f.Type,
                        name = f.Name
                    })
                }
            );
        }

    }
}
