/*
 * Exposes a COM-visible switch that turns on a Wi-Fi Direct legacy soft access point and reports
 * its state and SSID. TurnOn builds a publisher and subscribes to its status changes. It starts
 * the publisher and then waits up to one second for the handler to signal through the
 * AutoResetEvent. The handler maps the publisher's status and error onto SoftApStatus. Status and
 * active SSID are static, so every instance shares them, while each instance has its own
 * publisher. Dispose goes through _Cleanup to TurnOff, with exceptions swallowed.
 */
namespace Norvomex.Softap.COM
{
    using System;
    using System.Threading;
    using System.Runtime.InteropServices;
    using Windows.Devices.Enumeration;
    using Windows.Devices.WiFiDirect;

    /// <summary>
    /// The DispId values fix the dispatch numbers that late-bound COM clients use to call each
    /// member.
    /// </summary>
    [GuidAttribute("A035D992-E418-44BC-8EC1-3D10A6BE61D0")]
    [ComVisible(true)]
    public interface ISoftApSwitcher
    {
        [DispIdAttribute(4)]
        void Dispose();

        [DispIdAttribute(5)]
        SoftApStatus TurnOn(string ssid, string password);

        [DispIdAttribute(6)]
        SoftApStatus TurnOff();

        [DispIdAttribute(7)]
        string GetActiveSsid();

        [DispIdAttribute(8)]
        SoftApStatus GetStatus();
    };

    /// <summary>
    /// COM clients receive the numeric values 0, 1 and 2.
    /// </summary>
    [GuidAttribute("08F0895A-55EC-467B-B146-BB4162BDFE09")]
    [ComVisible(true)]
    public enum SoftApStatus
    {
        [DispIdAttribute(1)]
        Idle = 0,
        [DispIdAttribute(2)]
        Running = 1,
        [DispIdAttribute(3)]
        Failed = 2
    };

    [GuidAttribute("E5A41658-6B7B-4E62-9369-CA7DE297151E")]
    [ComDefaultInterface(typeof(ISoftApSwitcher))]
    [ComVisibleAttribute(true)]
    public partial class SoftApSwitcher : ISoftApSwitcher, IDisposable
    {
        /// <summary>
        /// Runs once before first use of the type, starting the shared state with no SSID and Idle.
        /// </summary>
        static SoftApSwitcher()
        {
            try
            {
                _ActiveSsid = null;
                _Status = SoftApStatus.Idle;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fixed user name written into the legacy passphrase by TurnOn.
        /// </summary>
        private static string _DefaultUserName
        {
            get { return "norvomexapp"; }
        }

        /// <summary>
        /// Set only in TurnOn's finally block: the given SSID when the result is Running, otherwise
        /// null.
        /// </summary>
        private static string _ActiveSsid { get; set; }

        /// <summary>
        /// Written by TurnOn and by the status handler; read without a lock by GetStatus and
        /// TurnOn.
        /// </summary>
        private static SoftApStatus _Status { get; set; }

        /// <summary>
        /// Replaced with a new publisher on every TurnOn that is not short-circuited by the Running
        /// check.
        /// </summary>
        private WiFiDirectAdvertisementPublisher _WfdAdPublisher { get; set; }

        public void Dispose()
        {
            _Cleanup();
        }

        /// <param name="ssid"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public SoftApStatus TurnOn(string ssid, string password)
        {
            // _switchLock serializes TurnOn calls on this instance for the whole build, start and
            // wait sequence.
            lock (_switchLock)
            {
                // Already running: the active SSID stays the one being broadcast
                if (_Status == SoftApStatus.Running)
                {
                    // The ssid and password arguments are ignored here and the active SSID is left
                    // unchanged.
                    return _Status;
                }

                try
                {
                    // Already running, no need to restarting
                    if (_Status != SoftApStatus.Running)
                    {
                        // Resetting to Idle means that if no status event arrives in time, the
                        // call returns Idle and clears the SSID.
                        _Status = SoftApStatus.Idle;
                        _WfdAdPublisher = new WiFiDirectAdvertisementPublisher();

                        // Advertise the ability to connect from a legacy device
                        _WfdAdPublisher.Advertisement.IsAutonomousGroupOwnerEnabled = true;
                        _WfdAdPublisher.Advertisement.ListenStateDiscoverability = WiFiDirectAdvertisementListenStateDiscoverability.Intensive;
                        _WfdAdPublisher.Advertisement.LegacySettings.IsEnabled = true;
                        _WfdAdPublisher.Advertisement.LegacySettings.Ssid = ssid;
                        _WfdAdPublisher.Advertisement.LegacySettings.Passphrase.UserName = _DefaultUserName;
                        _WfdAdPublisher.Advertisement.LegacySettings.Passphrase.Password = password;
                        // Subscribing before Start ensures the first status change reaches the
                        // handler. The wait that follows gives up after 1000 ms, so a publisher
                        // that starts after 1.5 s still returns Idle.
                        _WfdAdPublisher.StatusChanged += _OnSoftApStatusChanged;
                        _WfdAdPublisher.Start();

                        // Wait for soft-ap status to change with 1 sec timeout
                        signal.WaitOne(1000);
                    }
                }
                catch (Exception)
                {
                    // Any exception while building or starting the publisher reports Failed.
                    _Status = SoftApStatus.Failed;
                }
                finally
                {
                    _ActiveSsid = (_Status == SoftApStatus.Running) ? ssid : null;
                }

                return _Status;
            }
        }

        /// <returns></returns>
        public string GetActiveSsid()
        {
            return _ActiveSsid;
        }

        /// <returns></returns>
        public SoftApStatus GetStatus()
        {
            return _Status;
        }

        private void _Cleanup()
        {
            try
            {
                TurnOff();
            }
            catch (Exception)
            {

            }
        }

        /// <param name="args"></param>
        private void _OnSoftApStatusChanged(WiFiDirectAdvertisementPublisher sender, WiFiDirectAdvertisementPublisherStatusChangedEventArgs args)
        {
            // This lock is separate from _switchLock, so the handler can run while TurnOn holds
            // _switchLock and waits.
            lock (_updateLock)
            {
                try
                {
                    // Success with Started gives Running, Success with any other publisher status
                    // gives Idle, and any error gives Failed.
                    if (args.Error == WiFiDirectError.Success)
                    {
                        if (args.Status == WiFiDirectAdvertisementPublisherStatus.Started)
                        {
                            _Status = SoftApStatus.Running;
                        }
                        else
                        {
                            _Status = SoftApStatus.Idle;
                        }
                    }
                    else
                    {
                        _Status = SoftApStatus.Failed;
                    }
                    // Releases the waiting TurnOn. If nothing is waiting, the AutoResetEvent stays
                    // signaled until the next wait.
                    signal.Set();
                }
                catch (Exception)
                {
                    // On this path the signal is not set, so TurnOn waits out its full timeout.
                    _Status = SoftApStatus.Failed;
                }
            }
        }

        private object _switchLock = new Object();
        private object _updateLock = new Object();

        private AutoResetEvent signal = new AutoResetEvent(false);
    }
}
