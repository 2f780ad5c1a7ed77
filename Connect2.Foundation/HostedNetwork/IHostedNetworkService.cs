using System.Net;
using System.ServiceModel;
using Connect2.Foundation.Native;

namespace Connect2.Foundation.HostedNetwork
{
    /// <summary>
    /// The contract the connect2hotspot service serves on its named pipe and the app's proxy calls.
    /// </summary>
    [ServiceContract]
    public interface IHostedNetworkService
    {
        [OperationContract]
        string GetHostedNetworkName();

        [OperationContract]
        void SetHostedNetworkName(string name);

        [OperationContract]
        string GetHostedNetworkKey();

        [OperationContract]
        void SetHostedNetworkKey(string key);

        [OperationContract]
        string GetHostedNetworkAuthAlgorithm();

        /// <summary>
        /// Returns the native hosted-network state enum as is, so both ends of the pipe use the
        /// Connect2.Foundation.Native definition.
        /// </summary>
        [OperationContract]
        NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus();

        /// <summary>
        /// Success or failure comes back as a bool, so callers must check the return value.
        /// </summary>
        [OperationContract]
        bool StartHostedNetwork();

        [OperationContract]
        bool StopHostedNetwork();

        [OperationContract]
        void SetIPAddress(IPAddress ipAddress, IPAddress mask);
    }
}
