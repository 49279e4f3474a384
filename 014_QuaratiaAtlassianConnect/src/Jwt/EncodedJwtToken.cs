/*
 * Wraps a raw JWT string with its shared secret and turns it back into claims. Decode asks the
 * default decoder to verify the token against the secret, so a failed verification ends in an
 * exception. The resulting claims are placed in a new DecodedJwtToken.
 */
using JWT;

namespace Quaratia.Atlassian.Connect.Jwt
{
    public class EncodedJwtToken
    {
        public EncodedJwtToken(string sharedSecret, string jwtToken)
        {
            this.SharedSecret = sharedSecret;
            this.JwtTokenString = jwtToken;
        }

        public string SharedSecret { get; set; }

        public string JwtTokenString { get; set; }

        public DecodedJwtToken Decode()
        {
            var jwtDecoder = JwtHelper.GetDefaultJwtDecoder();
            var decodedJWT = jwtDecoder.DecodeToObject(this.JwtTokenString, this.SharedSecret, true);

            DecodedJwtToken decodedJwtTokenData = new DecodedJwtToken(this.SharedSecret)
            {
                Claims = decodedJWT
            };

            return decodedJwtTokenData;
        }
    }
}
