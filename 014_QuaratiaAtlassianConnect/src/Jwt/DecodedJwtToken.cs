/*
 * Holds a JWT's claims together with the shared secret that signs them, and checks a decoded
 * request token. Encode signs the claims with the secret and returns an EncodedJwtToken.
 * ValidateToken first rejects an expired token. Then, when asked, it compares the qsh claim with
 * either a fixed context value or a hash of the request's method, path and query string. Every
 * failed check throws.
 */
using Quaratia.Atlassian.Connect.Internal;
using JWT;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using System;
using System.Collections.Generic;

namespace Quaratia.Atlassian.Connect.Jwt
{
    public class DecodedJwtToken
    {
        private static readonly QueryStringHasher Hasher = new QueryStringHasher();

        public DecodedJwtToken(string sharedSecret)
        {
            this.SharedSecret = sharedSecret;
            this.Claims = new Dictionary<string, object>();
        }

        public string SharedSecret { get; set; }

        public IDictionary<string, object> Claims { get; set; }

        public EncodedJwtToken Encode()
        {
            var jwtEncoder = JwtHelper.GetDefaultJwtEncoder();
            var encodedJwt = jwtEncoder.Encode(this.Claims, this.SharedSecret);

            return new EncodedJwtToken(this.SharedSecret, encodedJwt);
        }

        public void ValidateToken(HttpRequest request, bool validateQueryStringHash, bool contextJwt)
        {
            ValidateTokenHasNotExpired();

            if (validateQueryStringHash)
            {
                ValidateQueryStringHash(request, contextJwt);
            }
        }

        private void ValidateTokenHasNotExpired()
        {
            // Claims must hold exp as a count of Unix seconds, and the indexer throws if it is
            // absent. With exp 1000 and now 1000 the token still passes; only an exp below now
            // fails.
            var exp = Convert.ToInt64(Claims["exp"]);
            var now = DateTime.UtcNow.AsUnixTimestampSeconds();

            if (exp < now)
            {
                throw new Exception("JWT Token Expired");
            }
        }

        private void ValidateQueryStringHash(HttpRequest request, bool contextJwt)
        {
            var qsh = Claims["qsh"] as string;

            if (string.IsNullOrEmpty(qsh))
            {
                throw new Exception("Missing QSH claim");
            }

            // Context tokens carry a fixed qsh instead of a request hash, so only an exact match
            // with Constants.ContextQsh is accepted.
            if (contextJwt)
            {
                if (qsh != Constants.ContextQsh)
                {
                    throw new Exception("QSH verification failed");
                }
            }
            else
            {
                // Only the path goes into the hash. An empty path becomes "/" after the prefix
                // step below.
                string canonicalRequest = UriHelper.BuildRelative(path: request.Path);
                if (!canonicalRequest.StartsWith("/"))
                {
                    canonicalRequest = "/" + canonicalRequest;
                }

                // The query string is passed without its leading '?', so "?a=1&b=2" is hashed as
                // "a=1&b=2".
                var calculatedQsh = Hasher.CalculateHash(request.Method, canonicalRequest, request.QueryString.ToString().TrimStart('?'));
                if (calculatedQsh != qsh)
                {
                    throw new Exception("QSH Does not match.");
                }
            }
        }
    }
}
