// Stand-in for the Windows Runtime Wi-Fi Direct publisher (Windows.Devices.WiFiDirect), with only
// the members Norvomex calls. There is no radio here: the publisher keeps its status and raises
// StatusChanged on every Start and Stop, as the device does once it has switched.
namespace Windows.Devices.WiFiDirect
{
    using Windows.Foundation;
    using Windows.Security.Credentials;

    public enum WiFiDirectAdvertisementPublisherStatus
    {
        Created = 0,
        Started = 1,
        Stopped = 2,
        Aborted = 3
    }

    public enum WiFiDirectAdvertisementListenStateDiscoverability
    {
        None = 0,
        Normal = 1,
        Intensive = 2
    }

    public enum WiFiDirectError
    {
        Success = 2
    }

    public sealed class WiFiDirectLegacySettings
    {
        public bool IsEnabled { get; set; }

        public string Ssid { get; set; }

        public PasswordCredential Passphrase { get; set; } = new PasswordCredential();
    }

    public sealed class WiFiDirectAdvertisement
    {
        public bool IsAutonomousGroupOwnerEnabled { get; set; }

        public WiFiDirectAdvertisementListenStateDiscoverability ListenStateDiscoverability { get; set; }

        public WiFiDirectLegacySettings LegacySettings { get; } = new WiFiDirectLegacySettings();
    }

    public sealed class WiFiDirectAdvertisementPublisherStatusChangedEventArgs
    {
        internal WiFiDirectAdvertisementPublisherStatusChangedEventArgs(WiFiDirectAdvertisementPublisherStatus status)
        {
            Status = status;
        }

        public WiFiDirectAdvertisementPublisherStatus Status { get; }

        public WiFiDirectError Error
        {
            // Always Success in this stub, whatever the status. In the Windows Runtime class, this
            // property reports the cause of an Aborted status.
            get { return WiFiDirectError.Success; }
        }
    }

    public sealed class WiFiDirectAdvertisementPublisher
    {
        public WiFiDirectAdvertisement Advertisement { get; } = new WiFiDirectAdvertisement();

        public WiFiDirectAdvertisementPublisherStatus Status { get; private set; } = WiFiDirectAdvertisementPublisherStatus.Created;

        public event TypedEventHandler<WiFiDirectAdvertisementPublisher, WiFiDirectAdvertisementPublisherStatusChangedEventArgs> StatusChanged;

        public void Start()
        {
            Switch(WiFiDirectAdvertisementPublisherStatus.Started);
        }

        public void Stop()
        {
            Switch(WiFiDirectAdvertisementPublisherStatus.Stopped);
        }

        private void Switch(WiFiDirectAdvertisementPublisherStatus status)
        {
            Status = status;
            StatusChanged?.Invoke(this, new WiFiDirectAdvertisementPublisherStatusChangedEventArgs(status));
        }
    }
}
