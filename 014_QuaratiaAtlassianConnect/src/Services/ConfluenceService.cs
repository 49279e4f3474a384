/*
 * Checks the options a user enters for embedding a link in Confluence: the link must be well
 * formed, and its host must match a configured allowed domain. An optional height must be a
 * positive number with no unit, "px" or "rem". Each failure returns a message for the user.
 */
using System;
using System.Dynamic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using Quaratia.Atlassian.Connect.Client;
using Quaratia.Atlassian.Connect.Internal;
using Quaratia.Atlassian.Connect.Jwt;
using Quaratia.Atlassian.Connect.Models;
using ValdeRo.Shared.Models;
using Constants = Quaratia.Atlassian.Connect.Constants;


namespace Quaratia.Atlassian.Connect.Services
{
    public class ConfluenceService
    {
        private readonly AtlassianConnectOptions _options;

        public ConfluenceService(
            ConnectClient connectClient,
            AtlassianConnectOptions options,
            InstalledInstanceResolver resolver)
        {
            _options = options;
        }


        public ResponseObject CheckValidOptions(string link, string height)
        {
            if (string.IsNullOrEmpty(link))
            {
                return ResponseObject.FailWithMessage("Please enter an Quaratia URL.");
            }

            // RelativeOrAbsolute lets relative strings pass this check, so IsAllowedDomain is what
            // requires a host.
            if (!Uri.IsWellFormedUriString(link, UriKind.RelativeOrAbsolute) || !IsAllowedDomain(link))
            {
                return ResponseObject.FailWithMessage("Please enter a valid Quaratia URL.");
            }

            if (!string.IsNullOrEmpty(height))
            {
                var units = new[] { "px", "rem" };
                // The value group accepts only positive numbers, such as "1", "007", "1.5" or
                // "0.5", and rejects "0" and "0.0". Whatever follows the number is captured as the
                // unit.
                string pattern = @"^(?<value>(0*[1-9][0-9]*(\.[0-9]+)?|0+\.[0-9]*[1-9][0-9]*))(?<unit>.*)$";
                Match match = Regex.Match(height, pattern);

                string numberPart = match.Groups["value"].Value;
                string unit = match.Groups["unit"].Value;

                // "100px" and "100" pass, "100%" fails on its unit, and "abc" fails because the
                // value group is empty. Units are compared with case, so "PX" fails.
                if (string.IsNullOrEmpty(numberPart) || (!string.IsNullOrEmpty(unit) && !units.Any(allowedUnit => allowedUnit == unit)))
                {
                    return ResponseObject.FailWithMessage("Please enter a valid height.");
                }
            }

            return ResponseObject.Success;
        }

        public bool IsAllowedDomain(string shareUrl)
        {
            // Check if the URL contains a whitelisted domain
            try
            {
                string instancePath = shareUrl.Trim();
                UriBuilder uri = new(instancePath);

                // Check if host is in allowed domain
                return _options.Confluence.AllowedDomains.Any(domain => !string.IsNullOrEmpty(domain) && HostMatchesDomain(uri.Host, domain));
            }
            catch
            {
                return false;
            }
        }

        private static bool HostMatchesDomain(string host, string domain)
        {
            // A leading dot means subdomains only: ".d.com" matches "a.d.com" but not "d.com".
            // Without the dot, "d.com" matches "d.com" and "a.d.com", and the added dot keeps
            // "bad.com" from matching.
            if (domain.StartsWith("."))
            {
                return host.EndsWith(domain, StringComparison.OrdinalIgnoreCase);
            }
            return string.Equals(host, domain, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
        }
    }
}
