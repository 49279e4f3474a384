/*
 * Issues and checks HMAC-SHA256 signed JWTs that carry the source and target user and sub-instance
 * ids of a migration. CreateTokenFromInfo adds an issuer and an expiry claim, then
 * MigrateTokenInfo.AddToClaims nests the ids under "tokenInfo". ValidateAndGetInfoFromToken
 * verifies the token with the same secret and rebuilds a MigrateTokenInfo from that claim through
 * the claims constructor.
 */
using ValdeRo.Model.NH;
using Quaratia.Atlassian.Connect.Internal;
using JWT.Algorithms;
using JWT;
using Newtonsoft.Json.Linq;

namespace zalledor.Utils;

public class JwtUtil
{
    private const string Secret = "JWT_SECRET_PLACEHOLDER";

    public static string CreateTokenFromInfo(MigrateTokenInfo info, DateTime expiration)
    {
        IJwtAlgorithm algorithm = new HMACSHA256Algorithm(); // symmetric
        IJsonSerializer serializer = new JWT.Serializers.JsonNetSerializer();
        IBase64UrlEncoder urlEncoder = new JwtBase64UrlEncoder();
        var encoder = new JwtEncoder(algorithm, serializer, urlEncoder);

        // exp holds the expiry as a string of Unix seconds.
        var claims = new Dictionary<string, object>
        {
            ["iss"] = "quaratiaShare",
            ["exp"] = expiration.AsUnixTimestampSeconds().ToString()
        };

        info.AddToClaims(claims);

        return encoder.Encode(claims, Secret);
    }

    public static MigrateTokenInfo ValidateAndGetInfoFromToken(User currentUser, Guid subInstanceId, string token)
    {
        // Any exception, from a bad signature, expiry, or missing or malformed ids, is swallowed
        // and ends in a null result.
        try
        {
            IJsonSerializer serializer = new JWT.Serializers.JsonNetSerializer();
            var provider = new UtcDateTimeProvider();
            IJwtValidator validator = new JwtValidator(serializer, provider);
            IBase64UrlEncoder urlEncoder = new JwtBase64UrlEncoder();
            IJwtDecoder decoder = new JwtDecoder(serializer, validator, urlEncoder, new HMACSHAAlgorithmFactory());

            // verify: true checks the signature against Secret and the time claims using
            // UtcDateTimeProvider, throwing on failure.
            var claims = decoder.DecodeToObject(token, Secret, verify: true);
            var info = new MigrateTokenInfo(claims);
            // A valid token is still rejected unless its source user and sub-instance match the
            // caller, so a token issued for one user cannot be redeemed by another.
            return info.SourceUserId != currentUser.Id || info.SourceSubInstanceId != subInstanceId ? null : info;
        }
        catch
        {
        }

        return null;
    }

    public class MigrateTokenInfo
    {
        public Guid SourceUserId;
        public Guid SourceSubInstanceId;
        public Guid TargetUserId;
        public Guid TargetSubInstanceId;

        public MigrateTokenInfo(User sourceUser, Guid sourceSubInstanceId, User targetUser, Guid targetSubInstanceId)
        {
            SourceUserId = sourceUser.Id;
            SourceSubInstanceId = sourceSubInstanceId;
            TargetUserId = targetUser.Id;
            TargetSubInstanceId = targetSubInstanceId;
        }

        public MigrateTokenInfo(IDictionary<string, object> jwtClaims)
        {
            // The nested claim arrives as a JObject from the Json.NET serializer; a missing key or
            // a non-Guid value throws here.
            var rawInfo = ((JObject)jwtClaims["tokenInfo"]).ToObject<Dictionary<string, string>>();
            SourceUserId = Guid.Parse(rawInfo["su_id"]);
            SourceSubInstanceId = Guid.Parse(rawInfo["ss_id"]);
            TargetUserId = Guid.Parse(rawInfo["tu_id"]);
            TargetSubInstanceId = Guid.Parse(rawInfo["ts_id"]);
        }

        public void AddToClaims(IDictionary<string, object> jwtClaims)
        {
            var tokenInfoDict = new Dictionary<string, string>()
            {
                ["su_id"] = SourceUserId.ToString(),
                ["ss_id"] = SourceSubInstanceId.ToString(),
                ["tu_id"] = TargetUserId.ToString(),
                ["ts_id"] = TargetSubInstanceId.ToString()
            };

            // Key names must stay in step with the claims constructor, which parses the same four
            // keys.
            jwtClaims["tokenInfo"] = tokenInfoDict;
        }
    }
}
