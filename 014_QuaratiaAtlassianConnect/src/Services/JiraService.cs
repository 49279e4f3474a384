/*
 * Manages the links stored on a Jira issue, the app settings and project lookups for the installed
 * instance. Each public method first asks the resolver for the current instance, then hands the
 * remote read or write to ConnectClient. Link edits are read-modify-write: the whole list is
 * fetched, changed in memory and written back in full. Most methods catch every exception, log it
 * and return a failed ResponseObject with a message; GetPrototypeLinks instead rethrows it
 * wrapped.
 */
using Quaratia.Atlassian.Connect.Models;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ValdeRo.Shared.Models;
using ValdeRo.Utility;

namespace Quaratia.Atlassian.Connect.Services
{
    public class JiraService
    {

        private readonly ConnectClient _connectClient;

        /// <summary>
        /// Supplies the add-on key and the list of allowed link domains.
        /// </summary>
        private readonly AtlassianConnectOptions _options;

        private readonly InstalledInstanceResolver _resolver;

        public JiraService(ConnectClient connectClient, AtlassianConnectOptions options, InstalledInstanceResolver resolver)
        {
            _connectClient = connectClient;
            _options = options;
            _resolver = resolver;
        }

        public async Task<List<string>> GetPrototypeLinks(string issueKey)
        {
            try
            {
                var instance = await _resolver.GetInstanceAsync();
                return await _connectClient.GetPrototypeLinks(instance, issueKey);
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception, so callers still see the
                // cause.
                throw new Exception("Couldn't retrieve Quaratia links.", e);
            }
        }

        public async Task<ResponseObject> AddPrototypeLink(string issueKey, string shareUrl)
        {
            if (string.IsNullOrEmpty(shareUrl))
            {
                return ResponseObject.FailWithMessage("Please enter an Quaratia URL.");
            }
            // Both checks run before any remote call, so a URL that fails either one never reaches
            // Jira. Relative strings such as "example.com/p" pass the first check, and UriBuilder
            // reads them as http.
            if (!Uri.IsWellFormedUriString(shareUrl, UriKind.RelativeOrAbsolute) || !IsAllowedDomain(shareUrl))
            {
                return ResponseObject.FailWithMessage("Please enter a valid Quaratia URL.");
            }
            try
            {
                // Stored links are in the normalized https form, so the duplicate check below
                // compares normalized values while ignoring case.
                var httpsShareUrl = ForceHttps(shareUrl);
                var instance = await _resolver.GetInstanceAsync();
                var links = await _connectClient.GetPrototypeLinks(instance, issueKey);

                if (links.Contains(httpsShareUrl, StringComparer.OrdinalIgnoreCase))
                {
                    return ResponseObject.FailWithMessage("This link has already been added.");
                }

                // The whole list, with the new link appended at the end, replaces what is stored
                // on the issue.
                links.Add(httpsShareUrl);
                return ResponseObject.SuccessWithMessage(await _connectClient.SetPrototypeLinks(instance, issueKey, links));
            }
            catch (Exception error)
            {
                Log.Error(error);
                return ResponseObject.FailWithMessage("Couldn't add Quaratia link. Please try again later."); 
            }
        }

        /// <summary>
        /// newShareUrl is validated and normalized like a new link, while shareUrl is used as given
        /// to find the entry to replace.
        /// </summary>
        public async Task<ResponseObject> UpdatePrototypeLink(string issueKey, string shareUrl, string newShareUrl)
        {
            if (string.IsNullOrEmpty(newShareUrl))
            {
                return ResponseObject.FailWithMessage("Please enter an Quaratia URL.");
            }

            if (!Uri.IsWellFormedUriString(newShareUrl, UriKind.RelativeOrAbsolute) || !IsAllowedDomain(newShareUrl))
            {
                return ResponseObject.FailWithMessage("Please enter a valid Quaratia URL.");
            }
            try
            {
                var newHttpsShareUrl = ForceHttps(newShareUrl);

                // Comparing the old URL with the normalized new one lets an unchanged link succeed
                // without any remote call.
                if (string.Equals(shareUrl, newHttpsShareUrl, StringComparison.OrdinalIgnoreCase))
                {
                    return ResponseObject.Success;
                }

                var instance = await _resolver.GetInstanceAsync();
                var links = await _connectClient.GetPrototypeLinks(instance, issueKey);

                // A new URL that is already present in the list is refused before anything
                // changes.
                if (links.Contains(newHttpsShareUrl, StringComparer.OrdinalIgnoreCase))
                {
                    return ResponseObject.FailWithMessage("This link has already been added.");
                }

                // The old link is found by exact, case-sensitive equality. When no entry matches,
                // nothing is replaced, but the unchanged list is still written back.
                var index = links.FindIndex(link => link == shareUrl);
                if (index != -1)
                {
                    links[index] = newHttpsShareUrl;
                }

                return ResponseObject.SuccessWithMessage(await _connectClient.SetPrototypeLinks(instance, issueKey, links));
            }
            catch (Exception error)
            {
                Log.Error(error);
                return ResponseObject.FailWithMessage("Couldn't update Quaratia link. Please try again later.");
            }
        }

        public async Task<ResponseObject> DeletePrototypeLink(string issueKey, string shareUrl)
        {
            try
            {
                var instance = await _resolver.GetInstanceAsync();
                var links = await _connectClient.GetPrototypeLinks(instance, issueKey);
                // List.Remove drops only the first exact match and does nothing if the URL is
                // absent; the list is written back either way.
                links.Remove(shareUrl);

                return ResponseObject.SuccessWithMessage(await _connectClient.SetPrototypeLinks(instance, issueKey, links));
            }
            catch (Exception error)
            {
                Log.Error(error);
                return ResponseObject.FailWithMessage("Couldn't delete Quaratia link. Please try again later.");
            }
        }

        public async Task<ResponseObject> SetAppSettings(bool enabled, List<string> enabledProjects)
        {
            try
            {
                var quaratiaAppSettings = new QuaratiaJiraAppSettings()
                {
                    enabled = enabled,
                    enabledProjects = enabledProjects,
                };

                var instance = await _resolver.GetInstanceAsync();
                // Settings are stored under the configured add-on key, the same key that
                // GetAppSettings and HideIssueContent pass.
                return ResponseObject.SuccessWithMessage(await _connectClient.SetAppSettings(instance, _options.Jira.AddOnKey, quaratiaAppSettings));
            }
            catch (Exception error)
            {
                Log.Error(error);
                return ResponseObject.FailWithMessage("Couldn't set app settings. Please try again later.");
            }
        }

        public async Task<ResponseObject<QuaratiaJiraAppSettings>> GetAppSettings()
        {
            try
            {
                var instance = await _resolver.GetInstanceAsync();
                var settings = await _connectClient.GetAppSettings(instance, _options.Jira.AddOnKey);
                return new ResponseObject<QuaratiaJiraAppSettings> { success = true, data = settings };
            }
            catch (Exception error)
            {
                Log.Error(error);
                return new ResponseObject<QuaratiaJiraAppSettings> { success = false, errorMessage = "Couldn't get app settings. Please try again later." };
            }
        }

        public async Task<ResponseObject<List<Project>>> GetProjects()
        {
            try
            {
                var instance = await _resolver.GetInstanceAsync();
                var projects = await _connectClient.GetProjects(instance);
                return new ResponseObject<List<Project>> { success = true, data = projects };
            }
            catch (Exception error)
            {
                Log.Error(error);
                return new ResponseObject<List<Project>> { success = false, errorMessage = "Couldn't get projects. Please try again later." };
            }
        }

        public async Task<ResponseObject> HideIssueContent(string issueKey)
        {
            try
            {
                var instance = await _resolver.GetInstanceAsync();
                await _connectClient.HideIssueContent(instance, _options.Jira.AddOnKey, issueKey);
                return ResponseObject.Success;
            }
            catch (Exception error)
            {
                Log.Error(error);
                return ResponseObject.FailWithMessage("Couldn't hide issue content. Please try again later.");
            }
        }

        // Enforces https and removes the port if it was the default one
        private string ForceHttps(string url)
        {
            var uri = new UriBuilder(url);
            bool isDefaultPort = uri.Uri.IsDefaultPort;
            uri.Scheme = Uri.UriSchemeHttps;
            uri.Port = isDefaultPort ? -1 : uri.Port;
            return uri.ToString();
        }

        private bool IsAllowedDomain(string shareUrl)
        {
            // Blank entries in AllowedDomains are skipped. Any exception, such as one from an
            // unparsable or null URL, makes this check return false.
            try
            {
                var url = shareUrl.Trim();
                var uri = new UriBuilder(url);
                return _options.Jira.AllowedDomains.Any(domain => !string.IsNullOrEmpty(domain) && IsHostInDomain(uri.Host, domain));
            }
            catch
            {
                return false;
            }
        }

        private static bool IsHostInDomain(string host, string domain)
        {
            // Leading dots are removed, so ".example.com" and "example.com" act alike. A domain
            // made only of dots or spaces matches nothing.
            var baseDomain = domain.Trim().TrimStart('.');
            if (string.IsNullOrEmpty(baseDomain))
            {
                return false;
            }
            // A host matches the domain itself or any subdomain on a dot boundary. With
            // "example.com", both "example.com" and "app.example.com" match, but "myexample.com"
            // does not.
            return string.Equals(host, baseDomain, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + baseDomain, StringComparison.OrdinalIgnoreCase);
        }
    }
}
