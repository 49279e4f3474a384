/*
 * Declares asynchronous lookup of secret values by key, either singly or as a set optionally
 * including previous values, plus a forced refresh per key.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace zalledor.Security
{
    public interface ISharedSecretService
    {
        Task<IEnumerable<string>> GetSecretValues(string secretKey, bool retrievePrevious);
        Task<string> GetSecretValue(string secretKey);
        Task ForceRefresh(string secretKey);
    }
}
