using Amazon;
using Amazon.CloudFront;
using Amazon.CloudWatch;
using Amazon.DynamoDBv2;
using Amazon.Extensions.NETCore.Setup;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.S3;
using Amazon.SecretsManager;
using Amazon.SimpleSystemsManagement;

namespace ValdeRo.Config
{
    /// <summary>
    /// Globals for AWS Service client creation.  (NOTE: This is a temporary location until a better home can be found for the GetAWSOptions() function.)
    /// </summary>
    public static class AwsHelpers
    {
        /// <summary>
        /// override any settings in the stored aws profile
        /// </summary>
        /// <param name="region"></param>
        public static AWSOptions GetAwsOptions(string? region = null)
        {
            // An empty profile name falls back to "basic_profile".
            var profile = AxConfig.Current.AwsProfileName;
            if (string.IsNullOrEmpty(profile))
            {
                profile = "basic_profile";
            }

            // An explicit region argument takes precedence over the configured region.
            var regionEndpoint = RegionEndpoint.GetBySystemName(region ?? AxConfig.Current.AwsRegion);

            // GitHub https://github.com/aws/aws-toolkit-visual-studio#usage
            // NOTE: profile is case sensitive
            if (profile == "UseAwsIamRole")
            {
                // don't use credentials when calling creating this service.
                // one could alternatively override the RegionEndpoint by
                // setting the Region key for this profile in the
                // [~/.aws/preferences] file or by editing the .csproj
                return new AWSOptions
                {
                    DefaultConfigurationMode = DefaultConfigurationMode.Standard,
                    Region = regionEndpoint
                };
            }

            // look for stored profile in ~/.aws/credentials
            if (new CredentialProfileStoreChain().TryGetAWSCredentials(profile, out AWSCredentials storedCredentials))
            {
                // A stored profile found by name supplies the credentials, with the region
                // resolved above.
                return new AWSOptions
                {
                    Credentials = storedCredentials,
                    Region = regionEndpoint
                };
            }

            // if the AWS credential file is not present, use credentials specified in appSetting
            CredentialProfileOptions analyticsProfileOptions = new CredentialProfileOptions
            {
                AccessKey = AxConfig.Current.AwsAccessKey,
                SecretKey = AxConfig.Current.AwsSecretKey,
            };

            // When no stored profile exists, the configured access and secret keys build an
            // in-memory profile under the same name.
            CredentialProfile axAppProfile = new CredentialProfile(profile, analyticsProfileOptions); // notice the construction context

            // override if you need to
            if (!string.IsNullOrEmpty(region) || !string.IsNullOrEmpty(AxConfig.Current.AwsRegion))
            {
                // The region is set on the profile when one is passed in or configured.
                axAppProfile.Region = regionEndpoint;
            }

            // after overriding whatever you want, now get the credentials
            var awsCredentials = axAppProfile.GetAWSCredentials(null);

            // The returned region comes from the profile, so it is null unless a region is
            // passed in or configured.
            return new AWSOptions
            {
                DefaultConfigurationMode = DefaultConfigurationMode.Standard,
                Credentials = awsCredentials,
                Profile = axAppProfile.Name,
                Region = axAppProfile.Region // getting region from aws profile (if set)
            };
        }

        /// <summary>
        /// Each call builds fresh options and a new client; the caller owns and disposes it.
        /// </summary>
        public static IAmazonS3 S3Client(string? region = null)
        {
            AWSOptions awsOptions = GetAwsOptions(region);
            // create the client for aws services usage from this point on
            return awsOptions.CreateServiceClient<IAmazonS3>();
        }

        /// <summary>
        /// Simple System Manager handles secrets and parameters
        /// </summary>
        public static IAmazonSimpleSystemsManagement SsmClient(string? region = null)
        {
            AWSOptions awsOptions = GetAwsOptions(region);
            return awsOptions.CreateServiceClient<IAmazonSimpleSystemsManagement>();
        }

        public static IAmazonCloudWatch CloudWatchClient()
        {
            AWSOptions awsOptions = GetAwsOptions();
            return awsOptions.CreateServiceClient<IAmazonCloudWatch>();
        }

        public static IAmazonDynamoDB DynamoDbClient()
        {
            AWSOptions awsOptions = GetAwsOptions();
            return awsOptions.CreateServiceClient<IAmazonDynamoDB>();
        }

        public static IAmazonCloudFront CloudFrontClient()
        {
            AWSOptions awsOptions = GetAwsOptions();
            return awsOptions.CreateServiceClient<IAmazonCloudFront>();
        }

        public static IAmazonSecretsManager SecretsManagerClient()
        {
            AWSOptions awsOptions = GetAwsOptions();
            return awsOptions.CreateServiceClient<IAmazonSecretsManager>();
        }
    }
}
