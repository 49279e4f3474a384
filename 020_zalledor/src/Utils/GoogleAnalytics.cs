/*
 * Sends a single event to the Google Analytics Measurement Protocol collect endpoint as a JSON
 * payload. Every event uses the same fixed client id, and the endpoint URL is built once from the
 * two constants.
 */
using System.Net.Http.Json;

namespace zalledor.Utils
{
    public class GoogleAnalyticsEvent
    {
        public required string name { get; set; }
        public Dictionary<string, string>? @params { get; set; }
    }

    public class GoogleAnalyticsEventPayload
    {
        public required string client_id { get; set; }
        public List<GoogleAnalyticsEvent> events { get; set; } = [];
    }

    public class GoogleAnalytics
    {
        private const string MEASUREMENT_ID = "G-XXXXXXXXXX";
        private const string API_SECRET = "YOUR_API_SECRET";
        static Uri CollectUrl = new($"https://www.google-analytics.com/mp/collect?measurement_id={MEASUREMENT_ID}&api_secret={API_SECRET}");
        static string ClientId = Guid.Parse("00000000-0000-0000-0000-000000000000").ToString();

        /// <summary>
        /// Returns the post task without awaiting it, so the caller must await it to see a failure.
        /// The response status is not checked.
        /// </summary>
        public static Task SendEvent(HttpClient client, GoogleAnalyticsEvent @event)
        {
            GoogleAnalyticsEventPayload payload = new()
            {
                client_id = ClientId
            };
            payload.events.Add(@event);
            return client.PostAsJsonAsync(CollectUrl, payload);
        }
    }
}
