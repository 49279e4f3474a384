/*
 * SAML error codes; explicit values fix each code's number whatever the member order.
 */
namespace zalledor.Controllers
{
  public enum SamlError
  {
    NoEmail = 0,
    NoUser = 1,
    InvalidCert = 2,
    InvalidSignature = 3,
    WrongIdentityProvider = 4,
    OutdatedSession = 5,
    NoSamlToken = 6,
    LoginUserMismatched = 7
  }
}
