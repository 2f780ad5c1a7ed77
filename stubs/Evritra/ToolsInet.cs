// Stand-in for the maker's internet-access library (Evritra.Tools.InternetAccess), with only the
// member that EvritraQualityStatsServices calls: it answers from the machine's network
// interfaces, as the connected-state check does, without contacting any host.
namespace Evritra.Tools.InternetAccess
{
    using System.Net.NetworkInformation;

    public static class ToolsInet
    {
        /// <summary>
        /// True when a network interface other than loopback or a tunnel is up.
        /// </summary>
        public static bool IsInternetAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }
    }
}
