using System.DirectoryServices.Protocols;
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Shared.Models;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace zalledor.Authentication
{
	public class LdapAuthentication : IOnPremAuthentication
	{
		readonly string _Host;
		readonly string _UserTemplate;
		readonly string _UserFilter;
		readonly string _UserEmailAttribute;
		readonly bool _UseSSL;
		readonly string _AdminUser;
		readonly string _AdminPassword;
		readonly SamlCertificate? _Certificate;

		public LdapAuthentication(string host, string userTemplate, string userFilter, string userEmailAttribute, bool useSSL, string certificate, string adminUser, string adminPassword)
		{
			_Host = host;
			_UserTemplate = userTemplate;
			_UserFilter = userFilter;
			_UserEmailAttribute = userEmailAttribute;
			_UseSSL = useSSL;

			_AdminUser = adminUser;
			_AdminPassword = adminPassword;

			if (!string.IsNullOrEmpty(certificate))
			{
				_Certificate = new SamlCertificate();
				_Certificate.LoadCertificate(certificate);
			}
		}

		public LdapAuthenticationResult Authenticate(string login, string password)
		{
			// Try with the default connection settings first, then with protocol version 3 and each authentication type;
			// a password refused to the simple (Basic) bind of the found entry ends the attempt with an exception
			LdapAuthenticationResult options = Challenge(login, password);
			if (!options.Success)
				options = Challenge(login, password, 3, AuthType.Digest);
			if (!options.Success)
				options = Challenge(login, password, 3, AuthType.Basic);
			if (!options.Success)
				options = Challenge(login, password, 3, AuthType.Negotiate);
			if (!options.Success)
				options = Challenge(login, password, 3, AuthType.Ntlm);
			return options;
		}

		public bool TryAuthenticate(string login, string password, [NotNullWhen(true)] out LdapAuthenticationResult? result)
		{
			try
			{
				result = Authenticate(login, password);
				return result.Success;
			}
			catch
			{
				result = null;
				return false;
			}
		}

		private LdapAuthenticationResult Challenge(string login, string password, int? protocolVersion = null, AuthType? authType = null)
		{
			LdapAuthenticationResult authResult = new(AuthenticationProviderType.Ldap, _Host);

			// Step 1: Find the user's Distinguished Name (DN)

			SearchResultEntry? entry;
			string searchFilter;
			string distinguishedName;

			using (LdapConnection liveFindConn = CreateConnection(protocolVersion, authType))
			{

				if (!string.IsNullOrEmpty(_AdminUser))
				{
					// A failed admin bind is ignored, and the search then runs with the
					// connection's default credentials.
					_ = liveFindConn.TryBind(_AdminUser, _AdminPassword);
				}

				searchFilter = EscapeLdapSearchFilter(login);
				// _UserTemplate and _UserFilter are format strings whose {0} receives the escaped
				// login, so the login is escaped before formatting.
				distinguishedName = string.Format(_UserTemplate, searchFilter);

				string userFilter = string.Format(_UserFilter, searchFilter);

				// The user template acts as the search base, and the email attribute filter serves
				// as the fallback lookup.
				if (!liveFindConn.TryFindByFilter(distinguishedName, userFilter, out entry))
				{
					// Not found - Try with email address, just in case username isn't in AD
					if (!liveFindConn.TryFindByFilter(distinguishedName, ConstructLdapFilter(_UserEmailAttribute, searchFilter), out entry))
					{
						return authResult;
					}
				}

				authResult.DistinguishedName = entry.DistinguishedName;
			}

			// Trim password and return if empty

			password = password.Trim();
			if (string.IsNullOrEmpty(password))
			{
				return authResult;
			}

			// Step 2: Authenticate with the Distinguished Name and Password

			using (var finalAuthConn = CreateConnection(protocolVersion, authType))
			{
				// Try with user string forms rather than getting user's credential object as that could require two extra calls to resolve
				authResult.CredentialsValidated =
					finalAuthConn.TryBind(distinguishedName, password) ||  // First with DN string defined in config
					finalAuthConn.TryBind(searchFilter, password) ||		// Then with login (username or email, depending on the AD schema)
					finalAuthConn.TryBind(entry.DistinguishedName, password, authType == AuthType.Basic); // Finally with any, appears to be unnecessary, but kept as a backup

				if (!authResult.CredentialsValidated)
				{
					return authResult;
				}

				// Step 3: Get the user's email address

				authResult.UserEmail = entry.Attributes[_UserEmailAttribute]?.GetValues(typeof(string)).FirstOrDefault() as string;

				return authResult;
			}
		}

		private LdapConnection CreateConnection(int? protocolVersion, AuthType? authType)
		{
			var directoryIdentifier = new LdapDirectoryIdentifier(_Host);
			var connection = new LdapConnection(directoryIdentifier);
			connection.Configure(protocolVersion, authType);

			if (_UseSSL == false)
			{
				connection.SessionOptions.SecureSocketLayer = false;
				return connection;
			}
			else
			{
				connection.SessionOptions.SecureSocketLayer = true; // Important

				// Without a pinned certificate, the server certificate chain must build against
				// the machine's trusted roots; with one, the certificate must equal it exactly.
				connection.SessionOptions.VerifyServerCertificate = (_, cert) =>
				{
					if (_Certificate is null)
					{
						// no pinned certificate configured; validate the server certificate against the trusted roots
						using var trustedCert = new X509Certificate2(cert);
						using var chain = new X509Chain();
						return chain.Build(trustedCert);
					}
					if (_Certificate.Cert is null)
					{
						// A certificate that was configured but did not load refuses every TLS
						// connection.
						return false;
					}
					// compare the pinned certificate with the one presented by the server
					using var serverCert = new X509Certificate2(cert);
					return _Certificate.Cert.Equals(serverCert);
				};

				return connection;
			}
		}

		private static string ConstructLdapFilter(string attribute, string value)
		{
			// Escape special characters in the attribute name and value
			string escapedAttribute = EscapeLdapSearchFilter(attribute);
			string escapedValue = EscapeLdapSearchFilter(value);

			// Construct the LDAP filter string
			return $"({escapedAttribute}={escapedValue})";
		}

		/// <summary>
		/// Escapes the filter metacharacters as backslash plus two hex digits; for example, "a*b"
		/// becomes "a\2ab". The '/' character is escaped as well.
		/// </summary>
		private static string EscapeLdapSearchFilter(string searchFilter)
		{
			var escapedFilter = new StringBuilder();

			foreach (var character in searchFilter)
			{
				switch (character)
				{
					case '\\':
						escapedFilter.Append(@"\5c");
						break;
					case '*':
						escapedFilter.Append(@"\2a");
						break;
					case '(':
						escapedFilter.Append(@"\28");
						break;
					case ')':
						escapedFilter.Append(@"\29");
						break;
					case '\u0000':  // Use Unicode escape sequence for the null character
						escapedFilter.Append(@"\00");
						break;
					case '/':
						escapedFilter.Append(@"\2f");
						break;
					default:
						escapedFilter.Append(character);
						break;
				}
			}

			return escapedFilter.ToString();
		}

		public static bool IsOnPremWithLdapEnabled()
		{
			return AxConfig.ON_PREM && OnPremConfiguration.Current.LdapAuthenticationEnabled;
		}

		/// <summary>
		/// Determines whether LDAP authentication should be used for a user.
		/// Returns false if LDAP is disabled or the user is a Sysadmin or technical admin.
		/// </summary>
		public static bool ShouldAuthenticateAgainstOnPremLdap(ValdeRo.Model.NH.User? user, Guid subInstanceId)
		{
			bool ldapEnabled = LdapAuthentication.IsOnPremWithLdapEnabled();
			ValdeRo.Model.NH.User.UserType? userType = (user is not null) ? user.GetType(subInstanceId) : null;

			bool userIsSysadmin = userType == ValdeRo.Model.NH.User.UserType.Sysadmin;
			bool userIsCloudAdmin = userType == ValdeRo.Model.NH.User.UserType.TechnicalAdmin;

			// if there isn't a user then it should always try ldap if it's enabled
			// if user is a sysadmin then always use axshare's rules
			// if user is a technical admin then always use axshare's rules
			bool decideLdap = ldapEnabled && !userIsSysadmin && !userIsCloudAdmin;
			return decideLdap;
		}
	}

	public static class LdapConnectionExtensions
	{
		public static bool TryBind(this LdapConnection connection, string login, string password, bool throwIfRefused = false)
		{
			return connection.TryBind(new NetworkCredential(login, password), throwIfRefused);
		}

		public static bool TryBind(this LdapConnection connection, NetworkCredential credential, bool throwIfRefused = false)
		{
			try
			{
				// Any bind failure, including a server that cannot be reached, is reported as
				// false, except invalid credentials (49) when throwIfRefused is set.
				connection.Bind(credential);
				return true;
			}
			catch (Exception e) when (!throwIfRefused || e is not LdapException { ErrorCode: 49 })
			{
				return false;
			}
		}

		public static void Configure(this LdapConnection connection, int? protocolVersion, AuthType? authType)
		{
			if (protocolVersion.HasValue)
				connection.SessionOptions.ProtocolVersion = protocolVersion.Value;
			if (authType.HasValue)
				connection.AuthType = authType.Value;
		}

		public static bool TryFindByFilter(this LdapConnection connection, string distinguishedName, string filter, [NotNullWhen(true)] out SearchResultEntry? entry)
		{
			entry = null;
			try
			{
				entry = connection.FirstInDirectoryByFilter(distinguishedName, filter);
				return entry is not null;
			}
			catch
			{
				return false;
			}
		}

		public static SearchResultEntry? FirstInDirectoryByFilter(this LdapConnection connection, string distinguishedNameBase, string filter)
		{
			SearchRequest searchRequest = new SearchRequest(distinguishedNameBase, filter, SearchScope.Subtree);
			SearchResponse? searchResponse = (SearchResponse?)connection.SendRequest(searchRequest);
			// Entries[0] throws when nothing matched; TryFindByFilter catches that and reports not
			// found.
			return searchResponse?.Entries[0];
		}
	}

	public class LdapAuthenticationResult
	{
		bool _domainValid = true;

		private LdapAuthenticationResult() : this(AuthenticationProviderType.BuiltIn, null) { }

		public LdapAuthenticationResult(AuthenticationProviderType providerType, string? serverUrl)
		{
			ProviderType = providerType;
			ServerUrl = serverUrl;
		}

		public LdapAuthenticationResult(AuthenticationProviderType providerType, string? serverUrl, string? distinguishedName, string? userEmail) : this(providerType, serverUrl)
		{
			DistinguishedName = distinguishedName;
			UserEmail = userEmail;
		}

		public AuthenticationProviderType ProviderType { get; set; }
		public string? DistinguishedName { get; set; }
		public string? UserEmail { get; set; }
		public string? ServerUrl { get; set; }
		public bool CredentialsValidated { get; set; }
		public bool DomainValidated { get { return _domainValid; } set { _domainValid = value; } }
		/// <summary>
		/// Valid credentials without an email address still count as failure.
		/// </summary>
		public bool Success { get { return (CredentialsValidated && !String.IsNullOrEmpty(UserEmail)); } }

		public override string ToString()
		{
			return $"Success: {Success}, Provider: {ProviderType}, Server: {ServerUrl}. Distinguished name: {DistinguishedName}, Email address: {UserEmail}. Credentials check: {CredentialsValidated}. Domain Check: {DomainValidated}.";
		}
	}
}
