using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace zalledor.Authentication.Saml;

/// <summary>
/// What every request sent to an identity provider carries: a fresh ID, the time it was made,
/// the addresses and the issuer. The XML is sent deflated and base64-encoded.
/// </summary>
public abstract class SamlSend
{
    public enum AuthRequestFormat
    {
        Base64 = 1
    }

    /// <summary>
    /// An XML ID may not start with a digit, so the GUID gets a leading underscore.
    /// </summary>
    public string Id { get; } = "_" + Guid.NewGuid().ToString("N");

    public DateTime IssueInstant { get; } = DateTime.UtcNow;

    public string IssueInstantString => IssueInstant.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);

    public string? IdpSsoTargetUrl { get; set; }

    public string? ConsumerServiceUrl { get; set; }

    public string? Issuer { get; set; }

    /// <summary>
    /// Raw deflate (no zlib header) of the UTF-8 text, as the HTTP-Redirect binding expects.
    /// </summary>
    protected static byte[] DeflateString(string value)
    {
        using var output = new MemoryStream();
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            deflate.Write(bytes, 0, bytes.Length);
        }
        return output.ToArray();
    }
}
