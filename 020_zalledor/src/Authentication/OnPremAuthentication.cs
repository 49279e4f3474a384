/*
 * Picks an on-premises authentication provider, Active Directory or LDAP, from a provider type and
 * runs a login against it. One Authenticate overload takes ready LdapSettings and lets exceptions
 * from the provider reach the caller. The other builds LdapSettings from an OnPremConfiguration
 * and goes through TryAuthenticate instead.
 */
using ValdeRo.Config;
using ValdeRo.Shared.Models;

namespace zalledor.Authentication
{
	public class OnPremAuthentication
	{
		public LdapAuthenticationResult Authenticate(string login, string password, LdapSettings settings)
		{
			IOnPremAuthentication provider = ResolveAuthenticationProvider(settings.AuthenticationProvider, settings);
			// Not wrapped in a try, so an exception from the provider reaches the caller; for
			// LdapAuthentication that includes a password refused on the Basic bind.
			LdapAuthenticationResult result = provider.Authenticate(login, password);
			return result;
		}

		public LdapAuthenticationResult Authenticate(string login, string password, OnPremConfiguration config)
		{
			IOnPremAuthentication provider = ResolveAuthenticationProvider(config.AuthenticationProvider, new LdapSettings(config));
			// The Boolean from TryAuthenticate is discarded; the caller reads the outcome from the
			// result's own properties.
			provider.TryAuthenticate(login, password, out LdapAuthenticationResult? result);
			return result!;
		}

		public IOnPremAuthentication ResolveAuthenticationProvider(AuthenticationProviderType authProvider, LdapSettings config)
		{
			ActiveDirectoryAuthentication ActiveDirectoryAuthentication(LdapSettings config)
			{
				// The platform is checked before anything is constructed, so off Windows no
				// provider is built and the exception reaches the caller.
				if (!OperatingSystem.IsWindows())
				{
					throw new PlatformNotSupportedException("Active Directory authentication is only supported on Windows.");
				}

				return new
				(
					config.ActiveDirectoryServerName,
					config.ActiveDirectoryDomainName,
					config.ActiveDirectoryAdminUser,
					config.ActiveDirectoryAdminPassword
				);
			}

			LdapAuthentication LdapAuthentication(LdapSettings config) => new
			(
				config.LdapHost,
				config.LdapUserTemplate,
				config.LdapUserFilter,
				config.LdapUserEmailAttribute,
				config.LdapUseSSL,
				config.LdapCertificate,
				config.LdapAdminUser,
				config.LdapAdminPassword
			);

			// Any other provider type, BuiltIn for example, throws ArgumentOutOfRangeException.
			IOnPremAuthentication iop = authProvider switch
			{
				AuthenticationProviderType.ActiveDirectory => ActiveDirectoryAuthentication(config),
				AuthenticationProviderType.Ldap => LdapAuthentication(config),
				_ => throw new ArgumentOutOfRangeException(nameof(authProvider)),
			};
			return iop;
		}
	}
}
