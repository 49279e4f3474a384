using ValdeRo.Model.NH;
using System.Threading.Tasks;

namespace zalledor.Utils
{
    public interface ILicenseUtil
    {
        /// <summary>
        /// Seat count queries return separate totals for publisher and author seats.
        /// </summary>
        Task LicenseCheck(SubInstance subInstance);
        Task<int> GetRpPublisherSeatsCount(SubInstance subInstance);
        Task<int> GetCloudAuthorSeatsCount(SubInstance subInstance);
    }
}
