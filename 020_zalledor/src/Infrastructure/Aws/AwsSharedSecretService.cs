using System.Collections.Concurrent;
using Amazon.SecretsManager.Model;
using ValdeRo.Config;
using zalledor.Security;

namespace zalledor.Infrastructure.Aws;

/// <summary>
/// Shared secrets kept in AWS Secrets Manager: the current value is the AWSCURRENT stage and the
/// previous one AWSPREVIOUS, so a rotated secret is still accepted until the next rotation. Values
/// are held in memory until ForceRefresh.
/// </summary>
public class AwsSharedSecretService : ISharedSecretService
{
    private const string CURRENT_STAGE = "AWSCURRENT";
    private const string PREVIOUS_STAGE = "AWSPREVIOUS";

    private readonly ConcurrentDictionary<(string, string), string> _Values = new();

    public async Task<string> GetSecretValue(string secretKey)
    {
        return await GetStage(secretKey, CURRENT_STAGE);
    }

    public async Task<IEnumerable<string>> GetSecretValues(string secretKey, bool retrievePrevious)
    {
        var values = new List<string> { await GetStage(secretKey, CURRENT_STAGE) };
        if (retrievePrevious)
        {
            var previous = await GetStage(secretKey, PREVIOUS_STAGE);
            if (previous != null)
            {
                values.Add(previous);
            }
        }
        return values;
    }

    public Task ForceRefresh(string secretKey)
    {
        _Values.TryRemove((secretKey, CURRENT_STAGE), out _);
        _Values.TryRemove((secretKey, PREVIOUS_STAGE), out _);
        return Task.CompletedTask;
    }

    private async Task<string> GetStage(string secretKey, string stage)
    {
        if (_Values.TryGetValue((secretKey, stage), out var value))
        {
            return value;
        }

        try
        {
            using var client = AwsHelpers.SecretsManagerClient();
            var response = await client.GetSecretValueAsync(new GetSecretValueRequest { SecretId = secretKey, VersionStage = stage });
            value = response.SecretString;
        }
        catch (Exception) when (stage == PREVIOUS_STAGE)
        {
            // A secret that was never rotated has no previous value.
            return null;
        }

        _Values[(secretKey, stage)] = value;
        return value;
    }
}
