/*
 * Builds a base URL from configuration: a null sub-instance gives the secure host URL; otherwise
 * the domain prefix and top-level domain get a scheme and an optional port.
 */
using ValdeRo.Config;
using ValdeRo.Model.NH;

namespace ValdeRo.Generator.Utils
{
    public static class UrlUtils
    {
        public static string GetSubInstanceHostUrl(SubInstance subInstance)
        {
            if (subInstance == null)
                return AxConfig.Current.AxShareHostSecureUrl;

            string hostname = subInstance.DomainPrefix + AxConfig.Current.SubInstanceTopLevelDomain;

            string protocol = "https";
            int port = AxConfig.Current.HttpsPort;
            if (AxConfig.Current.MatchProtocolMode)
            {
                protocol = "http";
                port = AxConfig.Current.HttpPort;
            }

            if (AxConfig.Current.UsingCustomPorts)
            {
                return $"{protocol}://{hostname}:{port}";
            }
            else
            {
                return $"{protocol}://{hostname}";
            }
        }
    }
}
