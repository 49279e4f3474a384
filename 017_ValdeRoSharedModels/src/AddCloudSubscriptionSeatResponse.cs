
namespace ValdeRo.Shared.Models;

/// <summary>
/// Reports success or failure through the ResponseObject base; the purchase id rides alongside.
/// </summary>
public class AddCloudSubscriptionSeatResponse : ResponseObject
{
    /// <summary>
    /// Required if result is success - because if the site user is already a seat-holder the add seat request is a no-op (the user's seat will be billed once isntead of twice)
    /// </summary>
    public string? PurchaseId { get; set; }
}
