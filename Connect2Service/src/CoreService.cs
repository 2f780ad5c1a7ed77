using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Text;
using Connect2.Foundation;
using Connect2.Foundation.HostedNetwork;
using Connect2.Foundation.Native;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Connect2.Service
{
    /// <summary>
    /// NS Service class for Core
    /// </summary>
    class CoreService : ServiceBase
    {
        /// <summary>
        /// Logger
        /// </summary>
        private static readonly Logger Logger;

        /// <summary>
        /// Logger for the Service
        /// </summary>
        static CoreService()
        {
            // Logging is set up in code in the static constructor, so it is in place before Main
            // or any instance runs. Every level from Trace up goes to one file per day in the temp
            // folder of the account the service runs under.
            var config = new LoggingConfiguration();
            var layout = "${longdate}|${threadid}|${level:uppercase=true}|${logger:shortName=true}|${message}${onexception:inner=${newline}${exception:format=tostring,stacktrace}}";
            var fileTarget = new FileTarget
            {
                Layout = layout,
                FileName = Path.Combine(Path.GetTempPath(), "Connect2-Service-${shortdate}.log"),
                Encoding = Encoding.UTF8
            };
            config.AddTarget("file", fileTarget);
            var logRule = new LoggingRule("*", LogLevel.Trace, fileTarget);
            config.LoggingRules.Add(logRule);
            LogManager.Configuration = config;

            Logger = LogManager.GetCurrentClassLogger();
        }

        /// <summary>
        /// the host for the inner WCF Service
        /// </summary>
        private ServiceHost serviceHost;

        /// <summary>
        /// the inner WCF Service
        /// </summary>
        private HostedNetworkService service;

        /// <summary>
        /// the base address of the inner WCF Service
        /// </summary>
        private static readonly Uri HostedNetworkServiceBaseAddress =
            new Uri("net.pipe://localhost/Connect2/Service/HostedNetworkService");

        /// <summary>
        /// the address for exposing metadata
        /// </summary>
        private const string MexRelativeAddress = "mex";

        /// <summary>
        /// the binding for exposing metadata
        /// </summary>
        private static readonly CustomBinding MexBinding =
            (CustomBinding)MetadataExchangeBindings.CreateMexNamedPipeBinding();

        /// <summary>
        /// the behavior for exposing metadata
        /// </summary>
        private static readonly ServiceMetadataBehavior MetadataBehavior = new ServiceMetadataBehavior();

        /// <summary>
        /// RegistryValueKey_Connect2
        /// </summary>
        private const string RegistryValueKeyConnect2 = @"SOFTWARE\Evritra\Connect2";

        /// <summary>
        /// RegistryValueName_IsResumeHotspot
        /// </summary>
        private const string RegistryValueNameResumeHotspot = "ResumeHotspot";
        /// <summary>
        /// Enable
        /// </summary>
        private const string Enable = "1";
        /// <summary>
        /// Disable
        /// </summary>
        private const string Disable = "0";

        /// <summary>
        /// designer components
        /// </summary>
        private IContainer components;

        /// <summary>
        /// binding for inner WCF service
        /// </summary>
        private readonly NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);

        /// <summary>
        /// ctor
        /// </summary>
        public CoreService()
        {
            // InitializeComponent sets CanHandlePowerEvent and CanShutdown. Without them the
            // service control manager would not deliver OnPowerEvent or OnShutdown.
            InitializeComponent();
        }

        /// <summary>
        /// Is called when the service is started
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // The host must start before recovery, because RecoverHotspotState uses the service
            // instance that StartHostedNetworkService creates. In the other order, service would
            // still be null on the first start.
            StartHostedNetworkService();
            RecoverHotspotState();
        }

        /// <summary>
        /// Callback when a accepted power management event occurs.
        /// </summary>
        /// <param name="powerStatus"></param>
        /// <returns>
        ///   <para>The following table shows a list of possible return values.</para>
        ///   <list type="table">
        ///     <listheader>
        ///       <description>Return code</description>
        ///     </listheader>
        ///     <item>
        ///       <term>TRUE</term>
        ///       <description>The service has completed all of the processing that it requires for this notification.</description>
        ///     </item>
        ///     <item>
        ///       <term>FALSE</term>
        ///       <description>Any other return code.</description>
        ///     </item>
        ///   </list>
        /// </returns>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            Logger.Trace($"OnPowerEvent: Received {powerStatus}");

            // On suspend the state is saved before the host stops, because saving reads the status
            // through the service. The serviceHost null checks make a repeated suspend or resume
            // notice do nothing, so nothing is saved twice and no second host is opened.
            if (powerStatus == PowerBroadcastStatus.Suspend && serviceHost != null)
            {
                Logger.Trace("OnPowerEvent: SaveHotspotState...");
                SaveHotspotState();
                Logger.Trace("OnPowerEvent: StopHostedNetworkService...");
                StopHostedNetworkService();
                Logger.Trace("OnPowerEvent: StopHostedNetworkService...finished");
            }
            // On wake the host reopens, then the hotspot restarts if the registry flag was set
            // before sleep. The same service instance is reused, since suspend does not dispose
            // it.
            if (powerStatus == PowerBroadcastStatus.ResumeSuspend && serviceHost == null)
            {
                Logger.Trace("OnPowerEvent: StartHostedNetworkService...");
                StartHostedNetworkService();
                Logger.Trace("OnPowerEvent: RecoverHotspotState...");
                RecoverHotspotState();
                Logger.Trace("OnPowerEvent: RecoverHotspotState...finished");
            }

            // The base result is returned so the notification is reported as handled.
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Is called when the service is stoped
        /// </summary>
        protected override void OnStop()
        {
            StopHostedNetworkService();
        }

        /// <summary>
        /// Called when Windows is shutting down
        /// </summary>
        protected override void OnShutdown()
        {
            // Only shutdown also disposes the service instance and its manager. OnStop and suspend
            // keep the instance.
            StopHostedNetworkService(true);
        }

        /// <summary>
        /// starts an internal WCF service and listens to incoming requests
        /// </summary>
        private void StartHostedNetworkService()
        {
            // Any host still open is closed first, so only one host listens on the pipe address.
            serviceHost?.Close();

            // ServiceHost with a ready-made instance requires InstanceContextMode.Single, which
            // HostedNetworkService declares.
            if(service == null)
            {
                service = new HostedNetworkService();
            }

            serviceHost = new ServiceHost(service, new Uri[] { HostedNetworkServiceBaseAddress });
            serviceHost.Description.Behaviors.Add(MetadataBehavior);
            // Fault details let the local client see the service's exception messages, such as the
            // range checks on name and key.
            serviceHost.Description.Behaviors.Find<ServiceBehaviorAttribute>().IncludeExceptionDetailInFaults = true;
            // The empty relative address puts the contract at the base address itself. Metadata is
            // served at the base address plus "/mex".
            serviceHost.AddServiceEndpoint(typeof(IHostedNetworkService), binding, string.Empty);
            serviceHost.AddServiceEndpoint(typeof(IMetadataExchange), MexBinding, MexRelativeAddress);
            serviceHost.Open();
        }

        /// <summary>
        /// stops the internal WCF service
        /// </summary>
        private void StopHostedNetworkService(bool includingService = false)
        {
            // A stop when no host is open does nothing, for example a stop after suspend has
            // already closed it.
            if(serviceHost == null)
            {
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            // Close can wait for calls in progress, so the time it takes is logged.
            serviceHost.Close();
            serviceHost = null;
            if (includingService)
            {
                service.Dispose();
                service = null;
            }

            stopwatch.Stop();
            Logger.Trace("OnShutdown: Stopped in {0}ms", stopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// save Hotspot state
        /// </summary>
        private void SaveHotspotState()
        {
            // Only a connected hotspot is recorded. Nothing is written otherwise, so an earlier
            // flag stays until a successful recovery deletes it.
            if (service.GetHostedNetworkStatus() == NativeMethods.WlanHostedNetworkState.Connected)
            {
                Logger.Trace("SaveHotspotState: Saving the status to registry...");
                // CreateSubKey opens the key if it already exists. Writing under HKLM needs the
                // service account's rights.
                using (var key = Registry.LocalMachine.CreateSubKey(RegistryValueKeyConnect2))
                {
                    key?.SetValue(RegistryValueNameResumeHotspot, Enable, RegistryValueKind.String);
                    Logger.Trace("SaveHotspotState: Status saved");
                }
            }
        }

        /// <summary>
        /// recouvery Hotspot state
        /// </summary>
        private void RecoverHotspotState()
        {
            // A missing value reads as "0", so on a first run nothing is started.
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryValueKeyConnect2))
            {
                if (key != null &&
                    key.GetValue(RegistryValueNameResumeHotspot, Disable).ToString() == Enable)
                {
                    Logger.Trace("RecoverHotspotState: Recovering the status saved in registry...");
                    if (service.StartHostedNetwork())
                    {
                        // The flag is cleared only after a successful start. If the start fails,
                        // the flag stays and is tried again at the next service start or wake.
                        key.DeleteValue(RegistryValueNameResumeHotspot);
                        Logger.Trace($"RecoverHotspotState: Hotspot was launched successfully");
                    }
                }
            }
        }

        /// <summary>
        /// the main method for the Service
        /// </summary>
        /// <param name="args"></param>
        public static void Main(string[] args)
        {
            // From a console, "/i" installs and "/u" uninstalls. The args are joined without
            // spaces, so each switch matches only when it is the sole argument. Other input does
            // nothing, and installer errors are swallowed.
            if (Environment.UserInteractive)
            {
                var parameter = string.Concat(args);
                try
                {
                    switch (parameter)
                    {
                        case "/i":
                            ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });
                            break;
                        case "/u":
                            ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location });
                            break;
                    }
                }
                catch
                {
                    // ignored
                }
            }
            else
            {
                Run(new ServiceBase[] { new CoreService() });
            }
        }

        /// <summary>
        /// cleanup managed objects
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// initialize the component
        /// </summary>
        private void InitializeComponent()
        {
            CanHandlePowerEvent = true;
            CanShutdown = true;
            ServiceName = "connect2hotspot";
        }
    }
}
