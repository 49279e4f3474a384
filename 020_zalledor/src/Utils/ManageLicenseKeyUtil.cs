/*
 * Sets or removes the on-premises license key. SetLicenseKey decodes the key with LicenseKeyUtil.
 * A trial key only moves enterprise trial start dates, while a full key is stored as the
 * LicenseKey setting, committed, loaded through AxConfig.Init and followed by a license check of
 * the current sub-instance. RemoveLicenseKey rewrites the settings without that key and runs the
 * same commit, reload and check sequence.
 */
using ValdeRo.Config;
using ValdeRo.Config.Utils;
using ValdeRo.Model.NH;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.Http;
using NHibernate;
using Log = ValdeRo.Utility.Log;

namespace zalledor.Utils;

/// <summary>
/// Thrown for setup errors callers must report: an install that is not on-premises, or a key that
/// cannot be decoded, is invalid or has expired.
/// </summary>
public class SetLicenseKeyException : Exception
{
    public SetLicenseKeyException(string message) : base(message)
    {
    }
}

public class ManageLicenseKeyUtil
{
    private readonly DbSessionManager _DbSessionManager;
    private readonly IConfiguration _Configuration;
    private readonly IHttpContextAccessor _HttpContextAccessor;
    private readonly ILicenseUtil _LicenseUtil;

    public ManageLicenseKeyUtil(
        DbSessionManager dbSessionManager,
        IConfiguration configuration,
        IHttpContextAccessor httpContextAccessor,
        ILicenseUtil licenseUtil)
    {
        _DbSessionManager = dbSessionManager;
        _Configuration = configuration;
        _HttpContextAccessor = httpContextAccessor;
        _LicenseUtil = licenseUtil;
    }

    public async Task<(bool success, string message)> SetLicenseKey(string licenseKey)
    {
        if (!AxConfig.ON_PREM)
        {
            throw new SetLicenseKeyException("License key is only supported for On-Premises");
        }

        ArgumentException.ThrowIfNullOrEmpty(licenseKey);

        var session = _DbSessionManager.Current();

        KeyData keyData;
        try
        {
            keyData = LicenseKeyUtil.GetKey(licenseKey);
        }
        catch (Exception ex)
        {
            Log.Error("Error decrypting license key: ", ex);
            throw new SetLicenseKeyException(
                "Error encountered while decrypting license key, please make sure it is correct.");
        }

        // A null result from GetKey is logged as a bad signature and rejected.
        if (keyData == null)
        {
            Log.Error("Error decrypting license key: Bad signature");

            throw new SetLicenseKeyException("Invalid license key entered.");
        }

        // Trial keys are not stored; each enterprise trial user whose start is at or before 60
        // days before the key's expiry gets that date as the new start. With expiry on day 100, a
        // user starting on day 30 moves to day 40, and one starting on day 50 is unchanged.
        if (keyData.IsTrial)
        {
            var subInstance = HostUrlFunctions.GetSubInstanceObject(_HttpContextAccessor.HttpContext)!;
            var newTrialStartDate = LicenseKeyUtil.GetKey(licenseKey).ExpireDate.AddDays(-60);
            var users = subInstance.GetTrialUsers(session)
                .Where(user => user.IsRpEnterprise && user.TrialStartDate <= newTrialStartDate).ToList();

            if (users.Count == 0)
            {
                return (true, "Trial extension applied, but no users required an update to their trial");
            }

            foreach (var user in users)
            {
                user.TrialStartDate = newTrialStartDate;
            }

            var ending = users.Count == 1 ? "user" : "users";
            return (true, $"Trial date has been updated for {users.Count} {ending}");
        }

        // Keys with a LicenseCount of 0 are accepted even after their expiry date.
        if (keyData.ExpireDate <= DateTime.UtcNow && keyData.LicenseCount != 0)
        {
            throw new SetLicenseKeyException("License key is expired.");
        }

        var dict = new Dictionary<string, string> { { "LicenseKey", licenseKey } };

        try
        {
            OnPremSetting.SyncSettings(session, dict);
            // The setting is committed before AxConfig.Init and the license check run, and a new
            // transaction is opened so the session still has one for the rest of the request.
            session.GetCurrentTransaction()!.Commit();
            session.BeginTransaction();
            AxConfig.Init(_Configuration, true);
            await _LicenseUtil.LicenseCheck(HostUrlFunctions.GetSubInstanceObject(_HttpContextAccessor.HttpContext)!);
        }
        catch (Exception ex)
        {
            // Any failure, including in the commit or the check, rolls back the current
            // transaction and returns the exception message instead of throwing.
            _DbSessionManager.Rollback();

            return (false, ex.Message);
        }

        return (false, String.Empty);
    }

    public async Task<bool> RemoveLicenseKey()
    {
        if (!AxConfig.ON_PREM)
        {
            throw new SetLicenseKeyException("License key is only supported for On-Premises");
        }

        var session = _DbSessionManager.Current();
        // Collects every stored setting except LicenseKey, so only the key is left out of the
        // synced set.
        var dict = OnPremSetting.GetAll(session)
            .Where(l => !l.SettingKey.Equals("LicenseKey"))
            .ToDictionary(x => x.SettingKey, x => x.SettingValue);
        try
        {
            OnPremSetting.SyncSettings(session, dict, true);
            session.GetCurrentTransaction()!.Commit();
            session.BeginTransaction();
            AxConfig.Init(_Configuration, true);
            await _LicenseUtil.LicenseCheck(HostUrlFunctions.GetSubInstanceObject(_HttpContextAccessor.HttpContext)!);
        }
        catch (Exception ex)
        {
            // Failure rolls back, logs and returns false rather than throwing.
            _DbSessionManager.Rollback();
            Log.Error("Unable to cleanup LicenseKey", ex);

            return false;
        }


        return true;
    }
}
