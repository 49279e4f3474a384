// Stands in for the options of the LocalStack.Client package, which is not served here: the
// "LocalStack" settings section (whether to use it, the session's region and keys, and the host
// and port of the local AWS endpoint - moto_server in this repository).
namespace LocalStack.Client.Options
{
    public class LocalStackOptions
    {
        public bool UseLocalStack { get; set; }

        public SessionOptions Session { get; set; } = new();

        public ConfigOptions Config { get; set; } = new();
    }

    public class SessionOptions
    {
        public string AwsAccessKeyId { get; set; } = "test";

        public string AwsAccessKey { get; set; } = "test";

        public string AwsSessionToken { get; set; }

        public string RegionName { get; set; } = "us-east-1";
    }

    public class ConfigOptions
    {
        public string LocalStackHost { get; set; } = "localhost";

        public int EdgePort { get; set; } = 4566;

        public bool UseSsl { get; set; }
    }
}
