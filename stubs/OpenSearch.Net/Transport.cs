// Stands in for the low-level transport of the OpenSearch.Net package, which is not served here.
// It holds the node address, the connection that sends JSON requests over HTTP (basic auth and
// certificate checks as configured), the serializer contract and the details of each call.
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace OpenSearch.Net
{
    public enum SerializationFormatting
    {
        None,
        Indented
    }

    /// <summary>Turns request values and documents into JSON and back.</summary>
    public interface IOpenSearchSerializer
    {
        object Deserialize(Type type, Stream stream);

        T Deserialize<T>(Stream stream);

        void Serialize<T>(T data, Stream stream, SerializationFormatting formatting = SerializationFormatting.None);
    }

    /// <summary>The one node all requests go to.</summary>
    public class SingleNodeConnectionPool
    {
        public SingleNodeConnectionPool(Uri uri)
        {
            Node = uri ?? throw new ArgumentNullException(nameof(uri), "The cluster address is not set");
        }

        public Uri Node { get; }
    }

    /// <summary>What a connection needs from the client settings.</summary>
    public interface IConnectionConfigurationValues
    {
        (string Username, string Password)? BasicAuthenticationCredentials { get; }

        Func<object, X509Certificate, X509Chain, SslPolicyErrors, bool> ServerCertificateValidationCallback { get; }

        bool DisableDirectStreaming { get; }

        bool PrettyJson { get; }
    }

    public static class CertificateValidations
    {
        public static bool AllowAll(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) => true;
    }

    /// <summary>Method, address, status and bodies of one call.</summary>
    public interface IApiCallDetails
    {
        string HttpMethod { get; }

        Uri Uri { get; }

        int? HttpStatusCode { get; }

        bool Success { get; }

        string RequestBody { get; }

        string ResponseBody { get; }

        Exception OriginalException { get; }
    }

    public class ApiCallDetails : IApiCallDetails
    {
        public string HttpMethod { get; set; }
        public Uri Uri { get; set; }
        public int? HttpStatusCode { get; set; }
        public bool Success => OriginalException == null && HttpStatusCode is >= 200 and < 300;
        public string RequestBody { get; set; }
        public string ResponseBody { get; set; }
        public Exception OriginalException { get; set; }
    }

    /// <summary>Sends one JSON request to the node over HTTP.</summary>
    public class HttpConnection
    {
        private HttpClient _Client;
        private readonly object _Lock = new();

        public async Task<ApiCallDetails> RequestAsync(IConnectionConfigurationValues settings, HttpMethod method, Uri uri, string body, CancellationToken token)
        {
            // The request and response bodies are always kept here, whereas OpenSearch.Net keeps
            // them only when DisableDirectStreaming is on; this stub never reads that setting or
            // PrettyJson.
            var call = new ApiCallDetails { HttpMethod = method.Method, Uri = uri, RequestBody = body };
            try
            {
                using var message = new HttpRequestMessage(method, uri);
                var bytes = body == null ? null : Encoding.UTF8.GetBytes(body);
                if (bytes != null)
                {
                    message.Content = new ByteArrayContent(bytes);
                    message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                }
                if (settings.BasicAuthenticationCredentials is { } credentials)
                {
                    var pair = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{credentials.Username}:{credentials.Password}"));
                    message.Headers.Authorization = new AuthenticationHeaderValue("Basic", pair);
                }
                await PrepareRequestAsync(message, bytes ?? [], token);
                using var response = await GetClient(settings).SendAsync(message, token);
                call.HttpStatusCode = (int)response.StatusCode;
                call.ResponseBody = await response.Content.ReadAsStringAsync(token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                call.OriginalException = e;
            }
            return call;
        }

        /// <summary>Last step before sending; a signing connection adds its headers here.</summary>
        protected virtual Task PrepareRequestAsync(HttpRequestMessage message, byte[] body, CancellationToken token) => Task.CompletedTask;

        private HttpClient GetClient(IConnectionConfigurationValues settings)
        {
            lock (_Lock)
            {
                if (_Client == null)
                {
                    var handler = new HttpClientHandler();
                    if (settings.ServerCertificateValidationCallback is { } callback)
                    {
                        handler.ServerCertificateCustomValidationCallback = (m, c, ch, e) => callback(m, c, ch, e);
                    }
                    // The timeout is fixed at one minute and the client is built once from the
                    // first call's settings, whereas OpenSearch.Net takes the request timeout from
                    // the connection settings.
                    _Client = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(1) };
                }
                return _Client;
            }
        }
    }
}
