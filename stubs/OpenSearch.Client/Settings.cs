// Stands in for the connection settings of the OpenSearch.Client package, which is not served
// here: the node, the connection, the serializer for documents and values, the field name
// inferrer and the transport options the callers set.
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using OpenSearch.Net;

namespace OpenSearch.Client
{
    public interface IConnectionSettingsValues : IConnectionConfigurationValues
    {
        Uri Node { get; }

        HttpConnection Connection { get; }

        IOpenSearchSerializer SourceSerializer { get; }

        Func<string, string> DefaultFieldNameInferrer { get; }
    }

    public class ConnectionSettings : IConnectionSettingsValues
    {
        public delegate IOpenSearchSerializer SourceSerializerFactory(IOpenSearchSerializer builtIn, IConnectionSettingsValues values);

        private readonly SingleNodeConnectionPool _Pool;
        private readonly HttpConnection _Connection;
        private readonly IOpenSearchSerializer _SourceSerializer;
        private Func<string, string> _Inferrer = name => string.IsNullOrEmpty(name) ? name : char.ToLowerInvariant(name[0]) + name.Substring(1);
        private (string, string)? _Credentials;
        private Func<object, X509Certificate, X509Chain, SslPolicyErrors, bool> _CertificateCallback;
        private bool _DisableDirectStreaming;
        private bool _PrettyJson;

        public ConnectionSettings(Uri uri) : this(new SingleNodeConnectionPool(uri), new HttpConnection(), null)
        {
        }

        public ConnectionSettings(SingleNodeConnectionPool pool, HttpConnection connection, SourceSerializerFactory sourceSerializer)
        {
            _Pool = pool;
            _Connection = connection ?? new HttpConnection();
            // This built-in serializer is System.Text.Json with default options, so it keeps
            // property names as declared and ignores the field name inferrer, unlike the client's
            // own serializer, which names properties through it.
            var builtIn = new SystemTextJsonSerializer();
            _SourceSerializer = sourceSerializer == null ? builtIn : sourceSerializer(builtIn, this);
        }

        Uri IConnectionSettingsValues.Node => _Pool.Node;
        HttpConnection IConnectionSettingsValues.Connection => _Connection;
        IOpenSearchSerializer IConnectionSettingsValues.SourceSerializer => _SourceSerializer;
        Func<string, string> IConnectionSettingsValues.DefaultFieldNameInferrer => _Inferrer;
        (string Username, string Password)? IConnectionConfigurationValues.BasicAuthenticationCredentials => _Credentials;
        Func<object, X509Certificate, X509Chain, SslPolicyErrors, bool> IConnectionConfigurationValues.ServerCertificateValidationCallback => _CertificateCallback;
        bool IConnectionConfigurationValues.DisableDirectStreaming => _DisableDirectStreaming;
        bool IConnectionConfigurationValues.PrettyJson => _PrettyJson;

        public ConnectionSettings DefaultFieldNameInferrer(Func<string, string> inferrer)
        {
            _Inferrer = inferrer;
            return this;
        }

        public ConnectionSettings BasicAuthentication(string username, string password)
        {
            _Credentials = (username, password);
            return this;
        }

        /// <summary>Keeps request and response bodies in DebugInformation.</summary>
        public ConnectionSettings EnableDebugMode() => DisableDirectStreaming();

        public ConnectionSettings DisableDirectStreaming(bool disable = true)
        {
            _DisableDirectStreaming = disable;
            return this;
        }

        public ConnectionSettings PrettyJson(bool pretty = true)
        {
            _PrettyJson = pretty;
            return this;
        }

        public ConnectionSettings ServerCertificateValidationCallback(Func<object, X509Certificate, X509Chain, SslPolicyErrors, bool> callback)
        {
            _CertificateCallback = callback;
            return this;
        }

        /// <summary>The serializer used when the caller hands in none.</summary>
        private class SystemTextJsonSerializer : IOpenSearchSerializer
        {
            public object Deserialize(Type type, Stream stream) => JsonSerializer.Deserialize(stream, type);

            public T Deserialize<T>(Stream stream) => JsonSerializer.Deserialize<T>(stream);

            public void Serialize<T>(T data, Stream stream, SerializationFormatting formatting = SerializationFormatting.None) =>
                JsonSerializer.Serialize(stream, (object)data, new JsonSerializerOptions { WriteIndented = formatting == SerializationFormatting.Indented });
        }
    }
}
