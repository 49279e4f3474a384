/*
 * Builds a SAML AuthnRequest for the identity provider's sign-on URL and returns it deflated and
 * Base64-encoded. The request asks the provider to post its response back to ConsumerServiceUrl
 * through the HTTP-POST binding. Formats other than Base64 yield null.
 */
using System;
using System.IO;
using System.Xml;

namespace zalledor.Authentication.Saml;

public class SamlRequestSignOn : SamlSend
{
    public SamlRequestSignOn(string idpSsoTargetUrl)
    {
        IdpSsoTargetUrl = idpSsoTargetUrl;
    }


    public string? GetRequest(AuthRequestFormat format)
    {
        using var stringWriter = new StringWriter();
        var xmlWriterSettings = new XmlWriterSettings();
        xmlWriterSettings.OmitXmlDeclaration = true;

        string xmlString;
        using (var xmlWriter = XmlWriter.Create(stringWriter, xmlWriterSettings))
        {

            xmlWriter.WriteStartElement("samlp", "AuthnRequest", "urn:oasis:names:tc:SAML:2.0:protocol");
            xmlWriter.WriteAttributeString("ID", Id);
            xmlWriter.WriteAttributeString("Version", "2.0");
            xmlWriter.WriteAttributeString("IssueInstant", IssueInstantString);
            xmlWriter.WriteAttributeString("Destination", IdpSsoTargetUrl);
            xmlWriter.WriteAttributeString("AssertionConsumerServiceURL", ConsumerServiceUrl);
            xmlWriter.WriteAttributeString("ProtocolBinding", "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST");
            xmlWriter.WriteStartElement("saml", "Issuer", "urn:oasis:names:tc:SAML:2.0:assertion");
            xmlWriter.WriteString(Issuer);
            xmlWriter.WriteEndElement();
        
            xmlWriter.WriteEndElement();
        }

        // Read only after the writer block ends, since disposing the writer flushes the XML into
        // stringWriter.
        xmlString = stringWriter.ToString();
        if (format == AuthRequestFormat.Base64)
        {
            return Convert.ToBase64String(DeflateString(xmlString));
        }
        return null;
    }
}
