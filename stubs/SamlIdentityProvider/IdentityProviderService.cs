// Part of the loopback SAML 2.0 identity provider standing in for an outside sign-in service (none can
// be had here): holds the signing certificate, the users it was told about and their open sessions;
// reads the AuthnRequest and LogoutRequest that the web server (020) sends by the HTTP-Redirect binding
// (deflated, base64) and writes Response and LogoutResponse messages signed with XML-DSig.
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SamlIdentityProvider;

public record AuthnRequest(string Id, string AssertionConsumerServiceUrl, string Issuer);

public record LogoutResult(string NameId, int SessionsEnded, string Response);

public class IdentityProviderService : IDisposable
{
    private static readonly XNamespace P = "urn:oasis:names:tc:SAML:2.0:protocol";
    private static readonly XNamespace A = "urn:oasis:names:tc:SAML:2.0:assertion";

    private readonly ConcurrentDictionary<string, string> _Users = new(StringComparer.OrdinalIgnoreCase);
    // SessionIndex -> e-mail of the user signed in with it.
    private readonly ConcurrentDictionary<string, string> _Sessions = new();

    public X509Certificate2 Certificate { get; }

    /// <summary>
    /// Uses the PKCS#12 key file when it exists, else makes a new self-signed RSA certificate (and
    /// writes it there when a path is given, so restarts keep the certificate the server holds).
    /// </summary>
    public IdentityProviderService(string keyFile = null)
    {
        if (!string.IsNullOrEmpty(keyFile) && File.Exists(keyFile))
        {
            Certificate = X509CertificateLoader.LoadPkcs12FromFile(keyFile, null, X509KeyStorageFlags.Exportable);
            return;
        }
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=SAML test identity provider", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        if (!string.IsNullOrEmpty(keyFile))
        {
            File.WriteAllBytes(keyFile, Certificate.Export(X509ContentType.Pfx));
        }
    }

    /// <summary>The public certificate as PEM, the form the server's identity-provider settings hold.</summary>
    public string CertificatePem => Certificate.ExportCertificatePem();

    public void AddUser(string email, string password) => _Users[email.Trim()] = password;

    public bool CheckUser(string email, string password) =>
        email != null && _Users.TryGetValue(email.Trim(), out var known) && known == password;

    public bool IsSignedIn(string email) => _Sessions.Values.Any(e => string.Equals(e, email, StringComparison.OrdinalIgnoreCase));

    public AuthnRequest ReadAuthnRequest(string samlRequest)
    {
        var root = Inflate(samlRequest);
        if (root.Name != P + "AuthnRequest")
        {
            throw new FormatException("Not an AuthnRequest: " + root.Name.LocalName);
        }
        var id = (string)root.Attribute("ID");
        var acs = (string)root.Attribute("AssertionConsumerServiceURL");
        if (string.IsNullOrEmpty(id) || !Uri.IsWellFormedUriString(acs, UriKind.Absolute))
        {
            throw new FormatException("The AuthnRequest needs an ID and an absolute AssertionConsumerServiceURL.");
        }
        return new AuthnRequest(id, acs, (string)root.Element(A + "Issuer"));
    }

    /// <summary>
    /// Opens a session for the user and returns the signed Response (base64, as the HTTP-POST binding
    /// sends it) naming the user by e-mail in NameID and in a "mail" attribute.
    /// </summary>
    public string SignOn(AuthnRequest request, string email, string issuer)
    {
        var now = DateTime.UtcNow;
        var sessionIndex = NewId();
        var conditions = new XElement(A + "Conditions", new XAttribute("NotBefore", Instant(now.AddMinutes(-1))), new XAttribute("NotOnOrAfter", Instant(now.AddMinutes(5))));
        if (!string.IsNullOrEmpty(request.Issuer))
        {
            conditions.Add(new XElement(A + "AudienceRestriction", new XElement(A + "Audience", request.Issuer)));
        }
        var response = Message("Response", request.Id, request.AssertionConsumerServiceUrl, issuer, now, "urn:oasis:names:tc:SAML:2.0:status:Success",
            new XElement(A + "Assertion", new XAttribute("ID", NewId()), new XAttribute("Version", "2.0"), new XAttribute("IssueInstant", Instant(now)),
                new XElement(A + "Issuer", issuer),
                new XElement(A + "Subject",
                    new XElement(A + "NameID", new XAttribute("Format", "urn:oasis:names:tc:SAML:1.1:nameid-format:emailAddress"), email),
                    new XElement(A + "SubjectConfirmation", new XAttribute("Method", "urn:oasis:names:tc:SAML:2.0:cm:bearer"),
                        new XElement(A + "SubjectConfirmationData", new XAttribute("InResponseTo", request.Id),
                            new XAttribute("Recipient", request.AssertionConsumerServiceUrl), new XAttribute("NotOnOrAfter", Instant(now.AddMinutes(5)))))),
                conditions,
                new XElement(A + "AuthnStatement", new XAttribute("AuthnInstant", Instant(now)), new XAttribute("SessionIndex", sessionIndex),
                    new XElement(A + "AuthnContext", new XElement(A + "AuthnContextClassRef", "urn:oasis:names:tc:SAML:2.0:ac:classes:PasswordProtectedTransport"))),
                new XElement(A + "AttributeStatement",
                    new XElement(A + "Attribute", new XAttribute("Name", "mail"), new XElement(A + "AttributeValue", email)))));
        _Sessions[sessionIndex] = email;
        return Sign(response);
    }

    /// <summary>
    /// Ends the sessions a LogoutRequest names: the one of its SessionIndex, or all of its NameID
    /// without one. The signed LogoutResponse says Success when a session was ended.
    /// </summary>
    public LogoutResult Logout(string samlRequest, string issuer)
    {
        var root = Inflate(samlRequest);
        if (root.Name != P + "LogoutRequest")
        {
            throw new FormatException("Not a LogoutRequest: " + root.Name.LocalName);
        }
        var nameId = ((string)root.Element(A + "NameID"))?.Trim();
        var sessionIndex = ((string)root.Element(P + "SessionIndex"))?.Trim();
        var ended = 0;
        foreach (var session in _Sessions.ToArray())
        {
            if (string.Equals(session.Value, nameId, StringComparison.OrdinalIgnoreCase) && (string.IsNullOrEmpty(sessionIndex) || session.Key == sessionIndex)
                && _Sessions.TryRemove(session.Key, out _))
            {
                ended++;
            }
        }
        var status = ended > 0 ? "urn:oasis:names:tc:SAML:2.0:status:Success" : "urn:oasis:names:tc:SAML:2.0:status:Requester";
        var response = Message("LogoutResponse", (string)root.Attribute("ID"), (string)root.Element(A + "Issuer"), issuer, DateTime.UtcNow, status);
        return new LogoutResult(nameId, ended, Sign(response));
    }

    private static XElement Message(string name, string inResponseTo, string destination, string issuer, DateTime now, string status, params object[] content)
    {
        return new XElement(P + name, new XAttribute(XNamespace.Xmlns + "samlp", P), new XAttribute(XNamespace.Xmlns + "saml", A),
            new XAttribute("ID", NewId()), new XAttribute("Version", "2.0"), new XAttribute("IssueInstant", Instant(now)),
            new XAttribute("Destination", destination ?? ""), new XAttribute("InResponseTo", inResponseTo ?? ""),
            new XElement(A + "Issuer", issuer),
            new XElement(P + "Status", new XElement(P + "StatusCode", new XAttribute("Value", status))),
            content);
    }

    /// <summary>
    /// Signs the message with an enveloped signature over its ID placed right after its Issuer, and
    /// returns the document as base64 of its UTF-8 text.
    /// </summary>
    private string Sign(XElement message)
    {
        var document = new XmlDocument { PreserveWhitespace = true };
        document.LoadXml(message.ToString(SaveOptions.DisableFormatting));
        var target = document.DocumentElement;

        var signedXml = new SignedXml(document) { SigningKey = Certificate.GetRSAPrivateKey() };
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        var reference = new Reference("#" + target.GetAttribute("ID")) { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(reference);
        signedXml.KeyInfo = new KeyInfo();
        signedXml.KeyInfo.AddClause(new KeyInfoX509Data(Certificate));
        signedXml.ComputeSignature();

        var issuer = target.GetElementsByTagName("Issuer", A.NamespaceName)[0];
        target.InsertAfter(document.ImportNode(signedXml.GetXml(), true), issuer);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(document.OuterXml));
    }

    private static XElement Inflate(string encoded)
    {
        if (string.IsNullOrEmpty(encoded))
        {
            throw new FormatException("No SAMLRequest.");
        }
        using var input = new DeflateStream(new MemoryStream(Convert.FromBase64String(encoded)), CompressionMode.Decompress);
        return XElement.Load(input);
    }

    private static string NewId() => "_" + Guid.NewGuid().ToString("N");

    private static string Instant(DateTime time) => time.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    public void Dispose() => Certificate.Dispose();
}
