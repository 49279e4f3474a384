/*
 * Reads a SAML response posted back by an identity provider and checks its XML signature. LoadXml
 * must run first: it decodes the token into _XmlDoc and builds _Manager with the ds, saml and
 * samlp prefixes that every XPath query here depends on. GetRequestId and GetResponseId read
 * attributes of the root Response element. CheckSignature verifies signatures against
 * _Certificate, so it can only return true once that field is set. Until a document loads, the
 * getters return null and CheckSignature returns false.
 */
using ValdeRo.Config.Utils;
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace zalledor.Authentication.Saml;

public class SamlReceive
{
    protected XmlDocument? _XmlDoc;
    protected SamlCertificate? _Certificate;
    protected XmlNamespaceManager? _Manager;

    public SamlReceive()
    {
        _XmlDoc = null;
        _Certificate = null;
        _Manager = null;
    }

    public string? GetRequestId()
    {
        // InResponseTo holds the ID of the request this response answers, so a caller can match it
        // against the ID it sent.
        return GetFromNodeAndAttribute("/samlp:Response", "InResponseTo");
    }

    public string? GetResponseId()
    {
        return GetFromNodeAndAttribute("/samlp:Response", "ID");
    }

    /// <summary>
    /// Returns null when any piece is missing: no loaded document, no node for xPath, or no such
    /// attribute on it. Only the first matching node is read.
    /// </summary>
    protected string? GetFromNodeAndAttribute(string xPath, string attribute)
    {
        if (_XmlDoc == null || _Manager == null)
        {
            return null;
        }
        XmlNode? resultNode = _XmlDoc.SelectSingleNode(xPath, _Manager);
        if (resultNode == null)
        {
            return null;
        }
        XmlAttribute? resultAttribute = resultNode.Attributes?[attribute];
        if (resultAttribute == null)
        {
            return null;
        }
        return resultAttribute.Value;
    }

    public bool LoadXml(string? samlResponseToken)
    {
        if (samlResponseToken == null)
        {
            return false;
        }
        var fromUrl = _UrlDecode ? Uri.UnescapeDataString(samlResponseToken) : samlResponseToken;

        string? xmlString;
        // Decoding falls back in stages. Base64 that also inflates becomes the inflated text, and
        // Base64 that will not inflate is read as UTF-8 directly. Input that is not Base64 at all
        // is taken as XML text as it stands.
        try
        {
            var decoded = Convert.FromBase64String(fromUrl);
            try
            {
                decoded = InflateString(decoded);
            }
            catch { }
            xmlString = System.Text.Encoding.UTF8.GetString(decoded);
        }
        catch
        {
            xmlString = fromUrl;
        }
        
        if (xmlString == null)
        {
            return false;
        }
        // PreserveWhitespace keeps the text exactly as it was signed. SignedXml digests that text,
        // so normalised whitespace would make valid signatures fail.
        _XmlDoc = new XmlDocument() { PreserveWhitespace = true };
        try
        {
            _XmlDoc.LoadXml(xmlString);
        }
        catch (XmlException)
        {
            // A response that is not XML cannot be read.
            _XmlDoc = null;
            return false;
        }

        // The prefixes registered here are the ones used in the XPath strings below. A query that
        // uses an unregistered prefix throws.
        _Manager = new XmlNamespaceManager(_XmlDoc.NameTable);
        _Manager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        _Manager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");
        _Manager.AddNamespace("samlp", "urn:oasis:names:tc:SAML:2.0:protocol");
        return true;
    }


    public bool CheckSignature()
    {
        if (_XmlDoc == null || _Manager == null || _Certificate == null)
        {
            return false;
        }
        if (_Certificate.Cert == null)
        {
            return false;
        }

        // Each signature element anywhere in the document is tried. The first one that both
        // verifies and covers the Response or its single Assertion wins, and an empty list ends in
        // false.
        XmlNodeList? xmlNodeList = _XmlDoc.SelectNodes("//ds:Signature", _Manager);
        if (xmlNodeList == null)
        {
            return false;
        }
        SignedXml signedXml = new SignedXml(_XmlDoc);
        foreach (XmlNode xmlNode in xmlNodeList)
        {
            signedXml.LoadXml((XmlElement)xmlNode);
            // The true argument checks the signature against the certificate's key only, without
            // building or validating the certificate chain.
            bool isCheckedSignature = signedXml.CheckSignature(_Certificate.Cert, true);
            if (isCheckedSignature && IsSignatureOnResponseOrAssertion(signedXml, xmlNode))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts a verified signature only when its single reference points at the element that
    /// contains it, and that element is the root or the sole Assertion under /samlp:Response. For
    /// example, URI "#_a1" in a signature inside &lt;saml:Assertion ID="_a1"&gt; gives true when
    /// only one assertion is present. A second assertion, or an ID of "_a2", gives false.
    /// </summary>
    private bool IsSignatureOnResponseOrAssertion(SignedXml signedXml, XmlNode signatureNode)
    {
        var root = _XmlDoc?.DocumentElement;
        if (root == null || _Manager == null)
        {
            return false;
        }
        if (signedXml.SignedInfo == null || signedXml.SignedInfo.References.Count != 1)
        {
            return false;
        }
        if (signatureNode.ParentNode is not XmlElement signedElement)
        {
            return false;
        }
        var uri = (signedXml.SignedInfo.References[0] as Reference)?.Uri;
        if (uri == null)
        {
            return false;
        }
        // An empty URI references the whole document, so it is accepted only for a signature
        // placed directly under the root.
        if (uri.Length == 0)
        {
            return signedElement == root;
        }
        if (uri[0] != '#' || signedElement.GetAttribute("ID") != uri.Substring(1))
        {
            return false;
        }
        if (signedElement == root)
        {
            return true;
        }
        XmlNodeList? assertions = _XmlDoc!.SelectNodes("/samlp:Response/saml:Assertion", _Manager);
        return assertions != null && assertions.Count == 1 && assertions[0] == signedElement;
    }

    /// <summary>
    /// DeflateStream reads raw deflate data with no zlib or gzip header. Invalid data throws, and
    /// LoadXml catches that to fall back to the undecompressed bytes.
    /// </summary>
    private static byte[] InflateString(byte[] input)
    {
        using var resultStream = new MemoryStream();
        using var aux1 = new MemoryStream(input);
        using var aux2 = new DeflateStream(aux1, CompressionMode.Decompress);

        aux2.CopyTo(resultStream);
        return resultStream.ToArray();
    }

    protected bool _UrlDecode;
    protected bool _Deflate;

}
