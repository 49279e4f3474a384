/*
 * Authenticates a login against Active Directory, first treating it as an email address and then
 * as an account name. Each lookup tries the configured server, then the domains reached through
 * trust relationships, read with the server as a directory server, then as a domain, then as a
 * forest. It stops at the first scope where a user matches. A matched user must sit under that
 * scope's DC components before its password is checked. The admin credentials from the constructor
 * bind every principal context and are used to read trust relationships.
 */
using System;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;

using ValdeRo.Config;

namespace zalledor.Authentication
{
	[SupportedOSPlatform("windows")]
	public class ActiveDirectoryAuthentication : IOnPremAuthentication
	{
		private readonly string _ServerName;
		private readonly string _DomainName;
		private readonly string _AdminUser;
		private readonly string _AdminPassword;

		public ActiveDirectoryAuthentication(string serverName, string domainName, string adminUser, string adminPassword)
		{
			_ServerName = serverName;
			_DomainName = domainName;
			_AdminUser = adminUser;
			_AdminPassword = adminPassword;
		}

		#region IOnPremAuthentication Members -----------------------------------

		/// <summary>
		/// Any exception or failed result from the email lookup is dropped and the account-name
		/// lookup runs instead. If both give null, an empty result for the configured server is
		/// returned. An exception from the account-name lookup on the configured server is not
		/// caught here.
		/// </summary>
		public LdapAuthenticationResult Authenticate(string login, string password)
		{
			LdapAuthenticationResult result;

			TryAuthenticateByEmail(login, password, out result);   
			if((result == null) || (!result.Success))
			{
				result = AuthenticateBySamAccountName(login, password); 
			}
			if(result == null)
			{
				result = new LdapAuthenticationResult(AuthenticationProviderType.ActiveDirectory, _ServerName);
			}

			return result;
		}

		/// <summary>
		/// Every exception, including one from the account-name lookup, becomes a false return with
		/// a null result.
		/// </summary>
		public bool TryAuthenticate(string login, string password, out LdapAuthenticationResult result)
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

		#endregion
		
		#region Private members -------------------------------------------------

		private LdapAuthenticationResult AuthenticateByEmail(string email, string password)
		{
			return AuthenticateBy(UserSearchType.Email, email, password);
		}

		private bool TryAuthenticateByEmail(string email, string password, out LdapAuthenticationResult result)
		{
			try
			{
				result = AuthenticateByEmail(email, password);
				return result != null && result.Success;	
			}
			catch
			{
				result = null;
				return false;
			}
		}

		private LdapAuthenticationResult AuthenticateBySamAccountName(string login, string password)
		{
			return AuthenticateBy(UserSearchType.SamAccountName, login, password);
		}

		/// <summary>
		/// The configured-server lookup has no try block, so its exceptions reach the caller. Each
		/// trust scope swallows its own exceptions so the next scope is still tried. When all
		/// scopes fail, the result is null.
		/// </summary>
		private LdapAuthenticationResult AuthenticateBy(UserSearchType searchType, string searchFieldValue, string password)
		{
			var result = GetUserAuthResult(_ServerName, _DomainName, searchType, searchFieldValue, password);

			// If user was not found on default domain, search on trusted ones
			if (result != null)
			{
				return result;
			}

			try
			{
				result = GetTrustedRelationshipAuth(DirectoryContextType.DirectoryServer, searchType, searchFieldValue, password);
				if (result != null)
				{
					return result;
				}
			}
			catch { }

			try
			{
				result = GetTrustedRelationshipAuth(DirectoryContextType.Domain, searchType, searchFieldValue, password);
				if (result != null)
				{
					return result;
				}
			}
			catch { }

			try
			{
				result = GetTrustedRelationshipAuth(DirectoryContextType.Forest, searchType, searchFieldValue, password);
				if (result != null)
				{
					return result;
				}
			}
			catch { }

			return result;
		}

		/// <summary>
		/// Domain trusts are walked before forest trusts, and each trust's target name serves as
		/// both server and domain. If the domain lookup throws, forest trusts are not reached in
		/// this call.
		/// </summary>
		private LdapAuthenticationResult GetTrustedRelationshipAuth(
			DirectoryContextType contextType, 
			UserSearchType searchType, 
			string searchFieldValue, 
			string password)
		{
			var context = new DirectoryContext(
				contextType,
				_ServerName, 
				_AdminUser,
				_AdminPassword);

			Domain domain = Domain.GetDomain(context);
			if (domain != null)
			{
				var relationships = domain.GetAllTrustRelationships();        
				foreach (TrustRelationshipInformation tr in relationships)
				{
					var target = tr.TargetName;
					var result = GetUserAuthResult(target, target, searchType, searchFieldValue, password);
					if (result != null)
					{
						return result;
					}
				}
			}

			Forest forest = Forest.GetForest(context);
			if (forest != null)
			{
				var relationships = forest.GetAllTrustRelationships();        
				foreach (TrustRelationshipInformation tr in relationships)
				{
					var target = tr.TargetName;
					var result = GetUserAuthResult(target, target, searchType, searchFieldValue, password);
					if (result != null)
					{
						return result;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// The user principal acts as a query-by-example filter, and only the first match is used.
		/// Null means no user was found, while a non-null result stops every further search, even
		/// if the checks that follow fail.
		/// </summary>
		private LdapAuthenticationResult GetUserAuthResult(
			string serverName, string domain,
			UserSearchType searchType,
			string searchFieldValue,
			string password)
		{
			using (PrincipalContext context = CreatePrincipalContext(serverName))
			{
				var userClaim = new UserPrincipal(context);
				if (searchType == UserSearchType.SamAccountName)
				{
					userClaim.SamAccountName = EnsureNameWithoutDomain(searchFieldValue);
				}
				else if (searchType == UserSearchType.Email)
				{
					userClaim.EmailAddress = searchFieldValue;
				}
				var searcher = new PrincipalSearcher();
				searcher.QueryFilter = userClaim;

				var user = searcher.FindOne() as UserPrincipal;
				if (user != null)
				{
					var result = new LdapAuthenticationResult(AuthenticationProviderType.ActiveDirectory, serverName);
					// A user outside the domain gets DomainValidated false, and its password is
					// never checked.
					if(!IsInDomain(user.DistinguishedName, domain))
					{
						result.DomainValidated = false;
						return result;
					}

					result.DistinguishedName = user.DistinguishedName;
					result.UserEmail = user.EmailAddress;
					// The found account's SamAccountName is used here, so an email login is still
					// validated against that account.
					result.CredentialsValidated = context.ValidateCredentials(user.SamAccountName, password);
					return result;
				}
			}
			return null;
		}

		/// <summary>
		/// Without an admin user, the context binds with the current process identity. Otherwise
		/// the admin name is prefixed with the configured domain, even when the context points at a
		/// trusted domain.
		/// </summary>
		private PrincipalContext CreatePrincipalContext(string serverName)
		{
			var context = string.IsNullOrEmpty(_AdminUser) ?
				new PrincipalContext(ContextType.Domain, serverName) :
				new PrincipalContext(ContextType.Domain, serverName,
						EnsureNameWithDomainName(_AdminUser, _DomainName), _AdminPassword);

			return context;
		}

		/// <summary>
		/// For example, domain "corp.example.com" gives "dc=corp,dc=example,dc=com", and
		/// "CN=Ann,OU=Staff,DC=corp,DC=example,DC=com", once lowercased, ends with it, so it
		/// matches. An empty domain accepts every user.
		/// </summary>
		private bool IsInDomain(string distinguishedName, string domain)
		{
			if (string.IsNullOrEmpty(domain))
			{
				return true;
			}

			var user = distinguishedName.ToLowerInvariant();
			var domainContainer = GetDomainContainer(domain);
			return user.EndsWith(domainContainer) || user.IndexOf(domainContainer + ",") >= 0;
		}

		/// <summary>
		/// Each dot-separated label becomes a "DC=" part joined by commas, and the whole string is
		/// lowercased to match IsInDomain's lowercased DN.
		/// </summary>
		private string GetDomainContainer(string domain)
		{
			if(string.IsNullOrEmpty(domain))
			{
				return string.Empty;
			}
			var parts = domain.Split('.');
			var container = string.Empty;
			foreach(var p in parts)
			{
				if(!string.IsNullOrEmpty(container))
				{
					container += ",";
				}
				container += "DC=" + p;
			}
			return container.ToLowerInvariant();
		}

		/// <summary>
		/// "svc" with domain "CORP" becomes "CORP\svc". "X\svc" is kept as it is.
		/// </summary>
		private string EnsureNameWithDomainName(string userName, string domain)
		{
			if(userName.IndexOf("\\") >= 0) // user name already containes domain name
			{
				return userName;
			}
			if(string.IsNullOrEmpty(domain))
			{
				return userName;
			}
			return domain + "\\" + userName;
		}

		private string EnsureNameWithoutDomain(string name)
		{
			var slashIdx = name.IndexOf("\\");
			if(slashIdx >= 0 && name.Length > slashIdx + 1)
			{
				name = name.Substring(slashIdx + 1);
			}
			var atIdx = name.IndexOf("@");
			if(atIdx > 0)
			{
				name = name.Substring(0, atIdx);
			}
			return name;
		}
		#endregion

		#region UserSearchType enumeration ---------------------------------------

		private enum UserSearchType
		{
			SamAccountName,
			Email
		}

		#endregion
	}
}
