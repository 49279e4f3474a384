/*
 * Sends analytics events to PostHog over HTTP when an API key is configured. SendAnalyticsAsync
 * returns silently when there is no key. Otherwise TrackAsync builds a JSON body from the event,
 * and SendEvent posts it with the "posthog" named HttpClient. The key is read once from AxConfig
 * when the client is created.
 */
using System.Globalization;
using System.Net.Http.Json;
using ValdeRo.Config;
using zalledor.Utils;

namespace zalledor.Services;

public class PostHogAnalyticsClient : IAnalyticsClient
{
    private readonly IHttpClientFactory _HttpClientFactory;

    private readonly String? _ApiKey;

    public PostHogAnalyticsClient(IHttpClientFactory httpClientFactory)
    {
        _HttpClientFactory = httpClientFactory;
        // The key is read once here, so a key changed in config later is not seen by this
        // instance.
        _ApiKey = AxConfig.Current.PostHogApiKey;
    }

    public Boolean IsEnabled => !string.IsNullOrEmpty(_ApiKey);

    public async Task SendAnalyticsAsync(AnalyticsEvent payload, CancellationToken cancellationToken = default)
    {
        if (!IsEnabled)
        {
            return;
        }
        await TrackAsync(payload, cancellationToken);
    }

    private Task TrackAsync(AnalyticsEvent analyticsEvent, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(_ApiKey))
        {
            throw new InvalidOperationException("Missing PostHogApiKey to send analytics events.");
        }

        // The "s" format gives a sortable timestamp of the form yyyy-MM-ddTHH:mm:ss with no time
        // zone offset, written with the invariant culture.
        var payload = new Dictionary<String, Object?>
        {
            ["event"] = analyticsEvent.Event,
            ["api_key"] = _ApiKey,
            ["timestamp"] = analyticsEvent.Timestamp.ToString("s", CultureInfo.InvariantCulture),
        };

        // If a user ID is provided, it is used as the distinct ID for the event.
        // If no user id is provided, the event is sent with a '$process_person_profile' flag set to false.
        if (analyticsEvent.UserId is not null)
        {
            payload["distinct_id"] = analyticsEvent.UserId;
        }
        else
        {
            payload["distinct_id"] = "cloud-backend";
            payload["$process_person_profile"] = false;
        }

        // properties stays null when the event has neither Properties nor PersonProperties, and
        // then no "properties" key is sent.
        Dictionary<String, Object?>? properties = null;
        if (analyticsEvent.Properties is not null)
        {
            properties = new();
            foreach (var (key, value) in analyticsEvent.Properties)
            {
                properties[key] = value;
            }
        }

        if (analyticsEvent.PersonProperties is not null)
        {
            properties ??= new Dictionary<String, Object?>();

            var personProperties = new Dictionary<String, Object?>();
            foreach (var (key, value) in analyticsEvent.PersonProperties)
            {
                personProperties[key] = value;
            }
            // Person properties travel nested under "$set" inside properties, which PostHog
            // applies to the person profile instead of the event.
            properties["$set"] = personProperties;
        }

        if (properties is not null)
        {
            payload["properties"] = properties;
        }

        return SendEvent(payload, cancellationToken);
    }

    private async Task SendEvent(Dictionary<String, Object?> payload, CancellationToken cancellationToken = default)
    {
        var httpClient = _HttpClientFactory.CreateClient("posthog");
        // The path is relative, so the "posthog" client registration must supply the base address.
        using var response = await httpClient.PostAsJsonAsync("/i/v0/e/", payload, cancellationToken);

        // A non-success status throws HttpRequestException, which reaches the caller of
        // SendAnalyticsAsync.
        response.EnsureSuccessStatusCode();
    }
}
