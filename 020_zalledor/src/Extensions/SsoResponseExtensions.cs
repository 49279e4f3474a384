/*
 * Turns an SSO response into the user profile shape sent to clients, either alone or in a
 * one-entry dictionary keyed by user id.
 */
using zalledor.Utils;
using ValdeRo.Config.Utils;
using ValdeRo.Shared.Models;

namespace zalledor.Extensions;

public static class SsoResponseExtensions
{
    /// <summary>
    /// For a deleted user's email, both userEmail and username become "DELETED"; otherwise the
    /// email loses its domain and the nickname is used.
    /// </summary>
    public static UserProfileJs ToUserProfileJs(this SsoResponse sso)
    {
        return new UserProfileJs
        {
            userId = sso.userId,
            userEmail = UserNameUtil.IsDeletedUserEmail(sso.userEmail) ? "DELETED" : StringUtil.TrimDomainFromEmail(sso.userEmail),
            username = UserNameUtil.IsDeletedUserEmail(sso.userEmail) ? "DELETED" : sso.nickname,
            profileImg = sso.profileImageUrl
        };
    }

    public static Dictionary<string, UserProfileJs> ToUserProfileJsDictionary(this SsoResponse sso)
    {
        return new Dictionary<string, UserProfileJs>
        {
            {sso.userId.ToString(), sso.ToUserProfileJs()},
        };
    }
}
