/*
 * Exposes two read-only, user-authenticated GET endpoints backed by the injected search service.
 * One runs a deep search and returns its results as JSON, and the other reports whether search is
 * enabled for the current user.
 */
using ValdeRo.Model.NH;
using ValdeRo.Shared.Models;
using zalledor.Authentication;
using zalledor.Services.Interfaces;
using zalledor.Utils;
using Microsoft.AspNetCore.Mvc;

namespace zalledor.Controllers;
public class SearchController : BaseController
{
    private readonly ISearchService _SearchService;

    public SearchController(ISearchService searchService)
    {
        _SearchService = searchService;
    }

    [AllowReadOnlyMode]
    [Authentication(AuthenticationRole.User)]
    [HttpGet]
    public async Task<ActionResult> DeepSearch(User currentUser, string searchQuery, int limit = 25)
    {
        // A user without search gets a 404 instead of a JSON body.
        if (!_SearchService.EnabledForUser(currentUser))
        {
            return NotFound();
        }

        // The limit is 25 when the request omits it.
        var deepSearchData = await _SearchService.DeepSearch(searchQuery, currentUser, true, limit);
        return Json(deepSearchData);
    }

    [AllowReadOnlyMode]
    [Authentication(AuthenticationRole.User)]
    [HttpGet]
    public ActionResult<bool> EnabledForUser(User currentUser)
    {
        // Unlike DeepSearch, a user without search still gets a success response, with enabled set
        // to false.
        bool enabled = _SearchService.EnabledForUser(currentUser);
        return Json(new ResponseObject<SearchEnabledJs>
        {
            success = true,
            data = new()
            {
                enabled = enabled
            }
        });
    }
}
