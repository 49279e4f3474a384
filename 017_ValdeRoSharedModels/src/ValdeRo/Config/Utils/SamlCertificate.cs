using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ValdeRo.Config.Utils
{
    /// <summary>
    /// Holds the certificate of a SAML identity provider or an LDAP server, loaded from PEM text or
    /// base64 DER. Cert stays null when the data does not hold a certificate.
    /// </summary>
    public class SamlCertificate : IDisposable
    {
        public X509Certificate2 Cert { get; private set; }

        public void LoadCertificate(string certificate)
        {
            var text = certificate?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                LoadCertificate((byte[])null);
                return;
            }

            if (text.StartsWith("-----"))
            {
                LoadCertificate(Encoding.ASCII.GetBytes(text));
                return;
            }

            var data = new byte[text.Length];
            LoadCertificate(Convert.TryFromBase64String(text, data, out var length) ? data[..length] : null);
        }

        public void LoadCertificate(byte[] data)
        {
            Dispose();
            if (data == null || data.Length == 0)
            {
                return;
            }

            try
            {
                Cert = X509CertificateLoader.LoadCertificate(data);
            }
            catch (CryptographicException)
            {
                Cert = null;
            }
        }

        /// <summary>
        /// The SHA-1 thumbprint as colon-separated hex pairs, or an empty string with no certificate.
        /// </summary>
        public string FormatThumbprint()
        {
            if (Cert == null)
            {
                return "";
            }

            var thumbprint = Cert.Thumbprint;
            return string.Join(":", Enumerable.Range(0, thumbprint.Length / 2).Select(i => thumbprint.Substring(i * 2, 2)));
        }

        public void Dispose()
        {
            Cert?.Dispose();
            Cert = null;
        }
    }
}
