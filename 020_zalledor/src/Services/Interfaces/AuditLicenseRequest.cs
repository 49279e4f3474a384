/*
 * Request data for a license audit, keyed by a required email.
 */
namespace zalledor.Services.Interfaces;

public class AuditLicenseRequest {
  public required string Email { get; set; }
  public string? Build { get; set; }
  public string? License { get; set; }
  public bool IsRp { get; set; }
}
