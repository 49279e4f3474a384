// Stands in for AWSSDK.SecretsManager's request and response of GetSecretValue (see
// AmazonSecretsManagerClient.cs): only the members 020 reads or sets.
using Amazon.Runtime;

namespace Amazon.SecretsManager.Model
{
    public class GetSecretValueRequest : AmazonWebServiceRequest
    {
        public string SecretId { get; set; }
        public string VersionStage { get; set; }
    }

    public class GetSecretValueResponse : AmazonWebServiceResponse
    {
        public string SecretString { get; set; }
    }
}
