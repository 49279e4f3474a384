// Stands in for the OpenSearch.Net.Auth.AwsSigV4 package, which is not served here: a connection
// that signs every request with AWS Signature Version 4 for the given region and service, using
// the credentials the AWS SDK finds (environment, profile, ...).
using System.Security.Cryptography;
using System.Text;
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.Credentials;

namespace OpenSearch.Net.Auth.AwsSigV4
{
    public class AwsSigV4HttpConnection : HttpConnection
    {
        private readonly RegionEndpoint _Region;
        private readonly string _Service;

        public AwsSigV4HttpConnection(RegionEndpoint region, string service = "es")
        {
            _Region = region;
            _Service = service;
        }

        protected override async Task PrepareRequestAsync(HttpRequestMessage message, byte[] body, CancellationToken token)
        {
            var credentials = await DefaultAWSCredentialsIdentityResolver.GetCredentials().GetCredentialsAsync();
            var now = DateTime.UtcNow;
            var amzDate = now.ToString("yyyyMMddTHHmmssZ");
            var day = now.ToString("yyyyMMdd");
            var payloadHash = Hex(SHA256.HashData(body));
            var uri = message.RequestUri!;

            message.Headers.Host = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
            message.Headers.Add("x-amz-date", amzDate);
            message.Headers.Add("x-amz-content-sha256", payloadHash);
            if (credentials.UseToken)
            {
                message.Headers.Add("x-amz-security-token", credentials.Token);
            }

            var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["host"] = message.Headers.Host,
                ["x-amz-content-sha256"] = payloadHash,
                ["x-amz-date"] = amzDate
            };
            if (credentials.UseToken)
            {
                headers["x-amz-security-token"] = credentials.Token;
            }
            var query = string.Join("&", (uri.Query.TrimStart('?').Length == 0 ? [] : uri.Query.TrimStart('?').Split('&'))
                .Select(p => p.Split('=', 2)).Select(p => (Key: Uri.EscapeDataString(Uri.UnescapeDataString(p[0])), Value: p.Length > 1 ? Uri.EscapeDataString(Uri.UnescapeDataString(p[1])) : ""))
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}"));
            var signedHeaders = string.Join(";", headers.Keys);
            var canonical = string.Join("\n", message.Method.Method, uri.AbsolutePath, query,
                string.Concat(headers.Select(h => $"{h.Key}:{h.Value.Trim()}\n")), signedHeaders, payloadHash);
            var scope = $"{day}/{_Region.SystemName}/{_Service}/aws4_request";
            var toSign = string.Join("\n", "AWS4-HMAC-SHA256", amzDate, scope, Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))));

            var key = Hmac(Encoding.UTF8.GetBytes("AWS4" + credentials.SecretKey), day);
            key = Hmac(key, _Region.SystemName);
            key = Hmac(key, _Service);
            key = Hmac(key, "aws4_request");
            var signature = Hex(Hmac(key, toSign));
            message.Headers.TryAddWithoutValidation("Authorization",
                $"AWS4-HMAC-SHA256 Credential={credentials.AccessKey}/{scope}, SignedHeaders={signedHeaders}, Signature={signature}");
        }

        private static byte[] Hmac(byte[] key, string data) => HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(data));

        private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
