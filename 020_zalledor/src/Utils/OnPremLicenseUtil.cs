/*
 * Enforces the on-premises license seat limit by decoding the configured key and downgrading
 * publisher seats above its LicenseCount. The decoded key is cached in static fields shared by all
 * instances and refreshed when the configured key changes; LicenseCheck and
 * GetRpPublisherSeatsCount both go through EnsureCachedData.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using Log = ValdeRo.Utility.Log;

namespace zalledor.Utils;

public class OnPremLicenseUtil : ILicenseUtil
{
    private readonly DbSessionManager _DbSessionManager;

    public OnPremLicenseUtil(DbSessionManager dbSessionManager)
    {
        _DbSessionManager = dbSessionManager;
    }

    public Task LicenseCheck(SubInstance subInstance)
    {
        if (AxConfig.Current.ReadOnlyMode)
        {
            return Task.CompletedTask;
        }

        var config = OnPremConfiguration.Current;
        // A changed configured key clears both cache fields, so EnsureCachedData re-reads and
        // re-decodes it.
        if (config.LicenseKey != CachedLicenseKey)
        {
            CachedKeyData = null;
            CachedLicenseKey = null;
        }

        EnsureCachedData();
        var session = _DbSessionManager.CurrentWrite();
        var count = subInstance.GetRpPublisherUsersWithSeatAssignedCount(session);
        // Without usable key data, every assigned seat is over the limit, so all of them are
        // downgraded down to zero.
        if (CachedKeyData == null)
        {
            if (count > 0)
            {
                subInstance.DowngradeRpPublisherUsersOverTheLimit(0, session);
            }

            return Task.CompletedTask;
        }

        // With 3 licenses and 5 seated publishers, the call downgrades to 3; with 5 licenses or
        // more, nothing changes.
        if (CachedKeyData.LicenseCount < count)
        {
            subInstance.DowngradeRpPublisherUsersOverTheLimit(CachedKeyData.LicenseCount, session);
        }

        return Task.CompletedTask;
    }

    public Task<int> GetCloudAuthorSeatsCount(SubInstance subInstance)
    {
        return Task.FromResult(0);
    }

    public Task<int> GetRpPublisherSeatsCount(SubInstance subInstance)
    {
        EnsureCachedData();
        if (CachedKeyData == null)
        {
            return Task.FromResult(0);
        }

        return Task.FromResult(CachedKeyData.LicenseCount);
    }

    private void EnsureCachedData()
    {
        if (CachedLicenseKey == null)
        {
            var config = OnPremConfiguration.Current;
            CachedLicenseKey = config.LicenseKey;
        }

        if (CachedKeyData != null)
        {
            return;
        }

        try
        {
            // A decoding failure leaves the cache empty, so the next call tries again.
            CachedKeyData = LicenseKeyUtil.GetKey(CachedLicenseKey);
        }
        catch (Exception ex)
        {
            Log.Error("Error decrypting license key in LicenseUtil: ", ex);
            CachedKeyData = null;
        }
    }

    private static string? CachedLicenseKey;
    private static KeyData? CachedKeyData;
}
