using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using System;
using System.Globalization;
using System.Xml;

namespace zalledor.Authentication.Saml;

/// <summary>
/// A sign-on response posted back by the identity provider: who signed in, which session, and
/// checks of its certificate, signature and validity window against the provider's settings.
/// </summary>
public class SamlResponseSignOn : SamlReceive
{
    private const string AssertionPath = "/samlp:Response/saml:Assertion";

    /// <summary>
    /// The certificate stored with the provider is the one signatures are checked with.
    /// </summary>
    public void setIdentityProvider(IdentityProvider identityProvider)
    {
        _Certificate?.Dispose();
        _Certificate = new SamlCertificate();
        _Certificate.LoadCertificate(identityProvider.Certificate);
    }

    public bool ValidCertificate()
    {
        return _Certificate?.Cert != null;
    }

    /// <summary>
    /// The subject's NameID when it is an email address, else the first value of an email
    /// attribute (name ending in "mail" or "emailaddress").
    /// </summary>
    public string? GetUserEmail()
    {
        if (_XmlDoc == null || _Manager == null)
        {
            return null;
        }

        var nameId = _XmlDoc.SelectSingleNode(AssertionPath + "/saml:Subject/saml:NameID", _Manager)?.InnerText?.Trim();
        if (!string.IsNullOrEmpty(nameId) && nameId.Contains('@'))
        {
            return nameId;
        }

        var attributes = _XmlDoc.SelectNodes(AssertionPath + "/saml:AttributeStatement/saml:Attribute", _Manager);
        if (attributes != null)
        {
            foreach (XmlElement attribute in attributes)
            {
                var name = attribute.GetAttribute("Name");
                if (name.EndsWith("mail", StringComparison.OrdinalIgnoreCase) || name.EndsWith("emailaddress", StringComparison.OrdinalIgnoreCase))
                {
                    var value = attribute.SelectSingleNode("saml:AttributeValue", _Manager)?.InnerText?.Trim();
                    if (!string.IsNullOrEmpty(value))
                    {
                        return value;
                    }
                }
            }
        }

        return null;
    }

    public string? GetSessionID()
    {
        return GetFromNodeAndAttribute(AssertionPath + "/saml:AuthnStatement", "SessionIndex");
    }

    /// <summary>
    /// Valid when now lies within the assertion's Conditions (NotBefore, NotOnOrAfter); NoExpiry
    /// when the assertion sets neither.
    /// </summary>
    public SamlSessionDateCheck CheckDate()
    {
        var notBefore = GetFromNodeAndAttribute(AssertionPath + "/saml:Conditions", "NotBefore");
        var notOnOrAfter = GetFromNodeAndAttribute(AssertionPath + "/saml:Conditions", "NotOnOrAfter");
        if (notBefore == null && notOnOrAfter == null)
        {
            return SamlSessionDateCheck.NoExpiry;
        }

        var now = DateTime.UtcNow;
        if (notBefore != null && (!TryParseInstant(notBefore, out var from) || now < from))
        {
            return SamlSessionDateCheck.Invalid;
        }
        if (notOnOrAfter != null && (!TryParseInstant(notOnOrAfter, out var until) || now >= until))
        {
            return SamlSessionDateCheck.Invalid;
        }
        return SamlSessionDateCheck.Valid;
    }

    private static bool TryParseInstant(string value, out DateTime instant)
    {
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out instant);
    }
}
