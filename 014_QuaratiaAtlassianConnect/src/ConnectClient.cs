/*
 * Calls a product's REST API for an installed instance, building each URL from the instance's base
 * URL. It reads and writes an issue property that holds a list of links, reads and writes an app
 * property that holds settings, pages through project search, and deletes one per-app issue
 * property. Non-success statuses throw through EnsureSuccessStatusCode. The exception is a 404 on
 * a read, which yields an empty list for links or stored defaults for settings.
 */
using Quaratia.Atlassian.Connect.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Quaratia.Atlassian.Connect
{
    public class ConnectClient
    {
        private readonly HttpClient _client;
        private const string API_VERSION = "2";
        private const string PROPERTY_KEY = "prototypeLinks";
        private const string QUARATIA_JIRA_APP_SETTINGS = "QuaratiaJiraAppSettings";

        public ConnectClient(HttpClient httpClient)
        {
            _client = httpClient;
        }

        private string GetBaseUrl(IInstalledInstance instance)
        {
            var uri = new Uri(instance.BaseUrl);
            return uri.AbsoluteUri.TrimEnd('/');
        }

        public async Task<List<string>> GetPrototypeLinks(IInstalledInstance instance, string issueKey)
        {
            var response = await _client.GetAsync($"{GetBaseUrl(instance)}/rest/api/{API_VERSION}/issue/{issueKey}/properties/{PROPERTY_KEY}");

            // A missing property means no links yet and yields an empty list; other failures throw
            // below.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new List<string>();
            }

            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            var property = JsonConvert.DeserializeObject<IssueProperty>(json);

            // Returns the envelope's value field, which is null if the JSON has none.
            return property.value;
        }

        public async Task<string> SetPrototypeLinks(IInstalledInstance instance, string issueKey, List<string> prototypeLinks)
        {
            var stringContent = new StringContent(JsonConvert.SerializeObject(prototypeLinks), Encoding.UTF8, "application/json");
            // Replacing the header drops the charset parameter that StringContent adds, so the
            // request is sent as plain application/json.
            stringContent.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            var response = await _client.PutAsync($"{GetBaseUrl(instance)}/rest/api/{API_VERSION}/issue/{issueKey}/properties/{PROPERTY_KEY}", stringContent);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }

        public async Task<string> SetAppSettings(IInstalledInstance instance, string addonKey, QuaratiaJiraAppSettings quaratiaAppSettings)
        {
            var stringContent = new StringContent(JsonConvert.SerializeObject(quaratiaAppSettings), Encoding.UTF8, "application/json");

            var response = await _client.PutAsync($"{GetBaseUrl(instance)}/rest/atlassian-connect/1/addons/{addonKey}/properties/{QUARATIA_JIRA_APP_SETTINGS}", stringContent);

            response.EnsureSuccessStatusCode();

            return await response.Content.ReadAsStringAsync();
        }

        public async Task<QuaratiaJiraAppSettings> GetAppSettings(IInstalledInstance instance, string addonKey)
        {
            var response = await _client.GetAsync($"{GetBaseUrl(instance)}/rest/atlassian-connect/1/addons/{addonKey}/properties/{QUARATIA_JIRA_APP_SETTINGS}");

            // When no settings are stored, the defaults (disabled, no projects) are written first,
            // so a failed write throws instead of returning them.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                var appSettings = new QuaratiaJiraAppSettings
                {
                    enabled = false,
                    enabledProjects = new List<string>()
                };

                await SetAppSettings(instance, addonKey, appSettings);

                return appSettings;
            }

            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            // The body is read as a key/value pair, and only its Value part is returned.
            var value = JsonConvert.DeserializeObject<KeyValuePair<string, QuaratiaJiraAppSettings>>(json).Value;

            return value;
        }

        public async Task<ProjectsPaginated> GetProjectsPaginated(string requestUri)
        {
            var response = await _client.GetAsync(requestUri);

            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();

            return JsonConvert.DeserializeObject<ProjectsPaginated>(json);
        }

        /// <summary>
        /// Requests the first page from project search, then follows each nextPage URL as given
        /// until nextPage is empty or isLast is true. The values of every page are appended in
        /// order.
        /// </summary>
        public async Task<List<Project>> GetProjects(IInstalledInstance instance)
        {
            var projects = new List<Project>();
            var requestUri = GetBaseUrl(instance) + "/rest/api/2/project/search";

            var projectsPaginated = await GetProjectsPaginated(requestUri);
            projects.AddRange(projectsPaginated.values);

            while(!string.IsNullOrEmpty(projectsPaginated.nextPage) && !projectsPaginated.isLast)
            {
                projectsPaginated = await GetProjectsPaginated(projectsPaginated.nextPage);
                projects.AddRange(projectsPaginated.values);
            }

            return projects;
        }

        

        /// <summary>
        /// The property key is addonKey plus a fixed suffix, so "my-app" gives
        /// "my-app_quaratia-jira-issue-content". Any non-success status throws, including 404.
        /// </summary>
        internal async Task HideIssueContent(IInstalledInstance instance, string addonKey, string issueKey)
        {
            var requestUri = $"{GetBaseUrl(instance)}/rest/api/{API_VERSION}/issue/{issueKey}/properties/{addonKey}_quaratia-jira-issue-content";

            var response = await _client.DeleteAsync(requestUri);

            response.EnsureSuccessStatusCode();
        }
    }
}
