/*
 * Checks a login and password and produces an LdapAuthenticationResult.
 */
namespace zalledor.Authentication
{
  public interface IOnPremAuthentication
  {
    LdapAuthenticationResult Authenticate(string login, string password);
    /// <summary>
    /// Try-pattern form that reports success as a bool and hands the result out separately.
    /// </summary>
    bool TryAuthenticate(string login, string password, out LdapAuthenticationResult result);
  }
}
