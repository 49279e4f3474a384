/*
 * Accepts an uploaded certificate only if it is under the size limit and loads as a certificate,
 * then returns the file's content as text.
 */
using ValdeRo.Config.Utils;
using Microsoft.AspNetCore.Http;
using System.IO;
using System.Text;

namespace zalledor.Utils
{
    public class CertificateUtility
    {
        public const int MaxCertificateFileSize = 20 * 1024; // 20kb
        public static string MaxCertificateFileSizeHumanReadable = StringUtil.HumanReadableByteSize(MaxCertificateFileSize);

        public static bool IsValidateCertificateFileSize(IFormFile file)
        {
            // The comparison is strict, so a file of exactly 20480 bytes is rejected.
            return file.Length < MaxCertificateFileSize;
        }

        public static string GetCertificateValue(IFormFile certFile)
        {
            if (!IsValidateCertificateFileSize(certFile))
            {
                return null;
            }

            using (var certStream = new ChunkedMemoryStream())
            using (Stream ms = certFile.OpenReadStream())
            {
                // The whole upload is copied into memory so the same bytes can be both checked and
                // returned.
                ms.CopyTo(certStream);
                var certData = certStream.ToArray();

                using (var sc = new SamlCertificate())
                {
                    sc.LoadCertificate(certData);
                    // A null Cert means the bytes did not load as a certificate.
                    if (sc.Cert == null)
                    {
                        return null;
                    }

                    // The raw file bytes are decoded with Encoding.Default, not a re-encoded
                    // certificate.
                    return Encoding.Default.GetString(certData);
                }
            }
        }
    }
}
