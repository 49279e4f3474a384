/*
 * Reports the outcome of setting a license key: a trial flag and a message.
 */
namespace ValdeRo.Shared.Models;

public class SetLicenseKey
{
    public bool IsTrial { get; set; }
    public string Message { get; set; }
}
