using JWT;
using JWT.Algorithms;
using JWT.Serializers;
using Quaratia.Atlassian.Connect.Models;
using Newtonsoft.Json;
using System.Text;

namespace Quaratia.Atlassian.Connect.Jwt
{
    /// <summary>
    /// Reads JWT header and body without checking the signature, and makes the HS256 encoder and
    /// decoder used with an installed site's shared secret.
    /// </summary>
    public static class JwtHelper
    {
        private static readonly JwtBase64UrlEncoder UrlEncoder = new JwtBase64UrlEncoder();

        public static JwtHeaderParameters GetJwtHeaderParameters(string jwt)
        {
            return JsonConvert.DeserializeObject<JwtHeaderParameters>(DecodePart(jwt, 0));
        }

        public static JwtBodyParameters GetJwtBodyParameters(string jwt)
        {
            return JsonConvert.DeserializeObject<JwtBodyParameters>(DecodePart(jwt, 1));
        }

        public static IJwtEncoder GetDefaultJwtEncoder()
        {
            return new JwtEncoder(new HMACSHA256Algorithm(), new JsonNetSerializer(), UrlEncoder);
        }

        public static IJwtDecoder GetDefaultJwtDecoder()
        {
            var serializer = new JsonNetSerializer();
            var validator = new JwtValidator(serializer, new UtcDateTimeProvider());
            return new JwtDecoder(serializer, validator, UrlEncoder, new HMACSHAAlgorithmFactory());
        }

        // Throws when the token has fewer parts than asked for.
        private static string DecodePart(string jwt, int index)
        {
            return Encoding.UTF8.GetString(UrlEncoder.Decode(jwt.Split('.')[index]));
        }
    }
}
