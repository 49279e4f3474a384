/*
 * Holds seat counts for two products side by side: total seats, users holding a seat, and users
 * without one (for the second product, without a seat or a license).
 */
using ValdeRo.Shared.Models;

namespace ValdeRo.Shared.Models
{
    public class SeatsAndLicensesInfo
    {
        public int CloudAuthorSeatsTotal { get; set; }
        public int CloudAuthorUsersWithSeatCount { get; set; }
        public int CloudAuthorUsersWithoutSeatCount { get; set; }

        public int RpPublisherSeatsTotal { get; set; }
        public int RpPublisherUsersWithSeatCount { get; set; }
        public int RpPublisherUsersWithoutSeatOrLicenseCount { get; set; }
    }
}
