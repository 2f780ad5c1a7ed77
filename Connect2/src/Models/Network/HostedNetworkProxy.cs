/*
 * Client-side WCF proxy that forwards every hosted network operation (name, key, auth algorithm,
 * status, start, stop, IP address) over the ClientBase Channel to a service implementing
 * IHostedNetworkService. Each call first checks IsEnabled; when it is false the service is not
 * contacted and the method returns a neutral value (null, Unknown or false) or does nothing. Any
 * exception from the channel is caught, so callers never see a fault. Status failures are
 * swallowed silently, while every other failure is logged through the shared static NLog logger.
 * Callers must set IsEnabled to true before any request reaches the service.
 */
using System;
using System.Net;
using System.ServiceModel;
using Connect2.Foundation.HostedNetwork;
using Connect2.Foundation.Native;
using NLog;

namespace Connect2.Models.Network
{
    /// <summary>
    ///     Proxy class for client side to communicate with HostedNetworkService
    /// </summary>
    internal class HostedNetworkProxy : ClientBase<IHostedNetworkService>, IHostedNetworkService
    {
        /// <summary>
        /// One logger is shared by all proxy instances.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The binding and endpoint go straight to ClientBase, which supplies the Channel used by
        /// every method below.
        /// </summary>
        public HostedNetworkProxy(System.ServiceModel.Channels.Binding binding, EndpointAddress address) :
            base(binding, address)
        {
        }

        /// <summary>
        ///     Whether hosted network is supported or not
        /// </summary>
        public bool IsEnabled { get; set; }

        /// <summary>
        ///     Get hosted network's name
        /// </summary>
        /// <returns></returns>
        public string GetHostedNetworkName()
        {
            try
            {
                // IsEnabled defaults to false, so until a caller enables the proxy this returns
                // null without touching the channel.
                return IsEnabled ? Channel.GetHostedNetworkName() : null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GetHostedNetworkName: Caught unexpected exception");
                // Returning null here means callers cannot tell a failed call from a disabled
                // proxy or a service that itself returned null.
                return null;
            }
        }

        /// <summary>
        ///     Set hosted network's name
        /// </summary>
        /// <param name="name"></param>
        public void SetHostedNetworkName(string name)
        {
            try
            {
                // Setters give no result, so a disabled proxy or a failed call is invisible to the
                // caller except through the log.
                if (IsEnabled)
                    Channel.SetHostedNetworkName(name);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SetHostedNetworkName: Caught unexpected exception");
            }
        }

        /// <summary>
        ///     Get hosted network's key
        /// </summary>
        /// <returns></returns>
        public string GetHostedNetworkKey()
        {
            try
            {
                return IsEnabled ? Channel.GetHostedNetworkKey() : null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GetHostedNetworkKey: Caught unexpected exception");
                return null;
            }
        }

        /// <summary>
        ///     Set hosted network's key
        /// </summary>
        /// <param name="key"></param>
        public void SetHostedNetworkKey(string key)
        {
            try
            {
                if (IsEnabled)
                    Channel.SetHostedNetworkKey(key);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SetHostedNetworkKey: Caught unexpected exception");
            }
        }

        /// <summary>
        ///     Get hosted network's authentication algorithm
        /// </summary>
        /// <returns></returns>
        public string GetHostedNetworkAuthAlgorithm()
        {
            try
            {
                return IsEnabled ? Channel.GetHostedNetworkAuthAlgorithm() : null;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "GetHostedNetworkAuthAlgorithm: Caught unexpected exception");
                return null;
            }
        }

        /// <summary>
        ///     Get hosted network's status
        /// </summary>
        /// <returns></returns>
        public NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus()
        {
            try
            {
                // Unknown stands for both a disabled proxy and a failed call.
                return IsEnabled ? Channel.GetHostedNetworkStatus() : NativeMethods.WlanHostedNetworkState.Unknown;
            }
            catch
            {
                // This bare catch logs nothing, unlike the other methods, so status failures leave
                // no trace in the log.
                return NativeMethods.WlanHostedNetworkState.Unknown;
            }
        }

        /// <summary>
        ///     Start hosted network
        /// </summary>
        /// <returns></returns>
        public bool StartHostedNetwork()
        {
            try
            {
                Logger.Info("begin to StartHostedNetwork");
                // The short-circuit && skips the channel call when disabled, so res is false and
                // the log line still reads "false".
                var res = IsEnabled && Channel.StartHostedNetwork();
                Logger.Info("StartHostedNetwork result: " + (res ? "true" : "false"));
                return res;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "StartHostedNetwork: Caught unexpected exception");
            }
            // Reached only when the service call throws; the success path returns inside the try.
            return false;
        }

        /// <summary>
        ///     Stop hosted network
        /// </summary>
        /// <returns></returns>
        public bool StopHostedNetwork()
        {            
            try
            {
                Logger.Info("begin to StopHostedNetwork");
                var res = IsEnabled && Channel.StopHostedNetwork();
                Logger.Info("StopHostedNetwork result: " + (res ? "true" : "false"));
                return res;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "StopHostedNetwork: Caught unexpected exception");
            }
            return false;
        }

        /// <summary>
        /// Follows the same gate-and-swallow pattern as the other setters: both addresses are
        /// forwarded unchanged and any failure is only logged.
        /// </summary>
        public void SetIPAddress(IPAddress ipAddress, IPAddress mask)
        {
            try
            {
                if (IsEnabled)
                    Channel.SetIPAddress(ipAddress, mask);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "SetIPAddress: Caught unexpected exception");
            }
        }
    }
}
