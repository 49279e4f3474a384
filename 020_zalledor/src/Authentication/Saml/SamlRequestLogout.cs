/*
 * Builds a SAML LogoutRequest addressed to the identity provider's logout URL and returns it
 * deflated and Base64-encoded. The request ID, issue time and issuer come from the SamlSend base.
 * The NameID is written with the transient format and the issuer as SPNameQualifier. A
 * SessionIndex element is added only when a non-empty session id is given.
 */
using ValdeRo.Shared.Models;
using System;
using System.IO;
using System.Xml;

namespace zalledor.Authentication.Saml;

public class SamlRequestLogout : SamlSend
{
    public const string IDP_TOKEN = "idpToken";
    public const string IDP_TOKEN_LEGACY = "idpToken_legacy";

    public SamlRequestLogout(IdentityProviderResponse idP)
    {
        IdpSsoTargetUrl = idP.LogOutUrl;
    }


    public string? GetRequest(AuthRequestFormat format, string? nameid, string? sessionid)
    {
        using StringWriter stringWriter = new StringWriter();

        var xmlWriterSettings = new XmlWriterSettings();
        xmlWriterSettings.OmitXmlDeclaration = true;

        // The XmlWriter must be disposed before stringWriter is read, because disposal flushes the
        // buffered XML. Reading inside the block could yield a truncated request.
        using (var xmlWriter = XmlWriter.Create(stringWriter, xmlWriterSettings))
        {
            xmlWriter.WriteStartElement("samlp", "LogoutRequest", "urn:oasis:names:tc:SAML:2.0:protocol");
            xmlWriter.WriteAttributeString("ID", Id);
            xmlWriter.WriteAttributeString("Version", "2.0");
            xmlWriter.WriteAttributeString("IssueInstant", IssueInstantString);
            xmlWriter.WriteAttributeString("Destination", IdpSsoTargetUrl);
            xmlWriter.WriteStartElement("saml", "Issuer", "urn:oasis:names:tc:SAML:2.0:assertion");
            xmlWriter.WriteString(Issuer);
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement("saml", "NameID", "urn:oasis:names:tc:SAML:2.0:assertion");

            xmlWriter.WriteAttributeString("Format", "urn:oasis:names:tc:SAML:2.0:nameid-format:transient");
            xmlWriter.WriteAttributeString("SPNameQualifier", Issuer);
            xmlWriter.WriteString(nameid);
            xmlWriter.WriteEndElement();

            if (!string.IsNullOrEmpty(sessionid))
            {
                xmlWriter.WriteStartElement("samlp", "SessionIndex", "urn:oasis:names:tc:SAML:2.0:protocol");
                xmlWriter.WriteString(sessionid);
                xmlWriter.WriteEndElement();
            }

            xmlWriter.WriteEndElement();
        }


        // Only the Base64 format produces a result; any other format returns null.
        if (format == AuthRequestFormat.Base64)
        {
            return Convert.ToBase64String(DeflateString(stringWriter.ToString()));
        }
        return null;
    }
}
