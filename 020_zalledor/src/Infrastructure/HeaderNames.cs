/*
 * Holds the HTTP header names used by the application as static string fields, so other code
 * refers to each name by field instead of repeating the literal.
 */
namespace zalledor.Infrastructure; 

public static class HeaderNames
{
	public static string X_Exception_Id = "X-Exception-Id";
	public static string X_MiniProfiler_Ids = "X-MiniProfiler-Ids";
	public static string Axshare_Security_Token = "axshare-security-token";
	public static string XPermittedCrossDomainPolicies = "X-Permitted-Cross-Domain-Policies";
	public static string CrossOriginResourcePolicy = "Cross-Origin-Resource-Policy";
	public static string RPVersionRevision = "X-RP-Version-Revision";
	public static string AllowOnDemand = "X-Allow-OnDemand";
}
