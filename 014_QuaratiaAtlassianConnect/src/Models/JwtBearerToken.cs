/*
 * Plain shapes for JWT data: a bearer token response, plus a token's header and body fields named
 * exactly as the JSON they mirror. The body's context reuses JiraContext, so issue and project
 * details nest inside it.
 */
namespace Quaratia.Atlassian.Connect.Models
{
    public class JWTBearerToken
    {
        public string token_type { get; set; }
        public string access_token { get; set; }
        public string expires_in { get; set; }
    }

    public class JwtHeaderParameters
    {
        public string typ { get; set; }
        public string alg { get; set; }
        public string kid { get; set; }
    }

    public class JwtBodyParameters
    {
        public string iss { get; set; }
        public long iat { get; set; }
        public string exp { get; set; }
        public string qsh { get; set; }
        public string sub { get; set; }
        public string aud { get; set; }
        public JiraContext context { get; set; }
    }
}
