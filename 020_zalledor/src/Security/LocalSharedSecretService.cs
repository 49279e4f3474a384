/*
 * Implements ISharedSecretService with fixed values. Refresh does nothing, a single lookup returns
 * CURRENT_SECRET for any key, and the list lookup returns a current and a previous value
 * regardless of its arguments.
 */
namespace zalledor.Security;

public class LocalSharedSecretService : ISharedSecretService
{

    public const string CURRENT_SECRET = "secret:current";

    public Task ForceRefresh(string secretKey)
    {
        return Task.CompletedTask;
    }

    public Task<string> GetSecretValue(string secretKey)
    {
        return Task.FromResult(CURRENT_SECRET);
    }

    public Task<IEnumerable<string>> GetSecretValues(string secretKey, bool retrievePrevious)
    {
        return Task.FromResult(new[] { CURRENT_SECRET, "secret:previous" }.AsEnumerable());
    }
}
