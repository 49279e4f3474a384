/*
 * Three outcomes of a SAML session date check, with values zero to two.
 */
namespace zalledor.Authentication.Saml
{
  public enum SamlSessionDateCheck
  {
    Valid = 0x00,
    Invalid = 0x01,
    NoExpiry = 0x02
  }
}
