/*
 * Carries the outcome of adding seats to a subscription: a purchase id plus the affected cloud
 * products, each with price, quantity, product number and subscription adjustment; OrgCoupon pairs
 * a discount with its description.
 */
using System.Collections.Generic;

namespace ValdeRo.Shared.Models
{
    public class AddSeatsToSubscriptionResult
    {
        public string PurchaseId { get; set; }

        public List<CloudProduct> Products { get; set; }
    }

    public class OrgCoupon
    {
        public double Discount { get; set; }

        public string Description { get; set; }
    }

    public class CloudProduct
    {
        public decimal Price { get; set; }

        public double SubscriptionAdjustment { get; set; }

        public string Product { get; set; }

        public string Description { get; set; }

        public int ProductNumber { get; set; }

        public int Qty { get; set; }
    }
}
