// Stands in for AWSSDK.RDS, which is not served here: RDSAuthTokenGenerator.GenerateAuthToken, used
// for IAM database sign-in. It builds the token as a SigV4-presigned "connect" request for the
// database user, signed with the given (or the default) AWS credentials, valid for 15 minutes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Amazon.Runtime;

namespace Amazon.RDS.Util
{
    public static class RDSAuthTokenGenerator
    {
        private const string ServiceName = "rds-db";

        public static string GenerateAuthToken(RegionEndpoint region, string hostname, int port, string dbUser) =>
            GenerateAuthToken(FallbackCredentialsFactory.GetCredentials(), region, hostname, port, dbUser);

        public static string GenerateAuthToken(AWSCredentials credentials, RegionEndpoint region, string hostname, int port, string dbUser)
        {
            if (credentials == null || region == null || string.IsNullOrEmpty(hostname) || string.IsNullOrEmpty(dbUser) || port < 0 || port > 65535)
            {
                throw new ArgumentException("Credentials, region, host name, port and database user are required");
            }

            var keys = credentials.GetCredentials();
            var now = DateTime.UtcNow;
            var date = now.ToString("yyyyMMdd");
            var scope = $"{date}/{region.SystemName}/{ServiceName}/aws4_request";
            var host = $"{hostname}:{port}";

            var query = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["Action"] = "connect",
                ["DBUser"] = dbUser,
                ["X-Amz-Algorithm"] = "AWS4-HMAC-SHA256",
                ["X-Amz-Credential"] = $"{keys.AccessKey}/{scope}",
                ["X-Amz-Date"] = now.ToString("yyyyMMdd'T'HHmmss'Z'"),
                ["X-Amz-Expires"] = "900",
                ["X-Amz-SignedHeaders"] = "host"
            };
            if (keys.UseToken)
            {
                query["X-Amz-Security-Token"] = keys.Token;
            }

            var canonicalQuery = string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            var canonicalRequest = $"GET\n/\n{canonicalQuery}\nhost:{host}\n\nhost\n{Hex(SHA256.HashData(Array.Empty<byte>()))}";
            var stringToSign = $"AWS4-HMAC-SHA256\n{query["X-Amz-Date"]}\n{scope}\n{Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalRequest)))}";

            var key = Encoding.UTF8.GetBytes("AWS4" + keys.SecretKey);
            foreach (var part in new[] { date, region.SystemName, ServiceName, "aws4_request" })
            {
                key = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(part));
            }
            var signature = Hex(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(stringToSign)));

            return $"{host}/?{canonicalQuery}&X-Amz-Signature={signature}";
        }

        private static string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
