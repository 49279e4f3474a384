/*
 * Data shapes for a zipped-file link and for license details, where LicenseInfoResponse pairs an
 * optional best license with an optional current trial.
 */
namespace ValdeRo.Shared.Models;

public class ZippedFileJs
{
    public string? FileUrl { get; set; }
}

public class LicenseJs
{
    public string? regName { get; set; }

    public string key { get; set; }
    public int aseUserCount { get; set; }

    public DateTime? expireDate { get; set; }

    public bool isTrial { get; set; }
}

public class TrialJs
{
    public DateTime ExpireDate { get; set; }

    public string TrialKey { get; set; }
}

public class LicenseInfoResponse
{
    /// <summary>
    /// Both members are nullable, so callers must handle a response with neither set.
    /// </summary>
    public LicenseJs? BestLicense { get; set; }

    public TrialJs? CurrentTrial { get; set; }
}
