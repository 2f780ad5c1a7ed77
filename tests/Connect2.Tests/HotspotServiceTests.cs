/*
 * Drives HostedNetworkService directly and through CoreService, its ServiceBase host, whose
 * protected lifecycle methods and private service field are reached by reflection. The host tests
 * check two things: OnStart resumes the hotspot when the ResumeHotspot registry value is set and
 * then removes it, and a suspend power event while the hotspot runs writes that value. Dispose
 * shuts the host down, restores the working folder and deletes the value, so no flag carries into
 * the next test.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using Connect2.Foundation.Native;
using Connect2.Service;
using Microsoft.Win32;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// The connect2hotspot service as its host drives it. HKLM is Mono's emulated registry
    /// (MONO_REGISTRY_PATH, set by .ci/run, keeps it out of the machine-wide store).
    /// </summary>
    public class HotspotServiceTests : IDisposable
    {
        private const string KeyPath = @"SOFTWARE\Evritra\Connect2";
        private const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// CoreService is looked up by name in the service assembly, so a rename there makes every
        /// test here fail at construction.
        /// </summary>
        private readonly ServiceBase host =
            (ServiceBase)Activator.CreateInstance(typeof(HostedNetworkService).Assembly.GetType("Connect2.Service.CoreService"));

        /// <summary>
        /// Captured per test so Dispose can restore the current directory after the host has run.
        /// </summary>
        private readonly string folder = Environment.CurrentDirectory;

        static HotspotServiceTests()
        {
            // HostedNetworkService works from its program's folder, found through the entry
            // assembly, which the test runner's domain lacks: run the service program once (as a
            // service's host would; outside mono-service its Main only prints a notice).
            if (Assembly.GetEntryAssembly() == null)
            {
                AppDomain.CurrentDomain.ExecuteAssembly(typeof(HostedNetworkService).Assembly.Location);
            }
        }

        [Fact]
        public void ServiceSetsNameAndKeyStartsAndStops()
        {
            using (var service = new HostedNetworkService())
            {
                service.SetHostedNetworkName("CTHS_pc");
                service.SetHostedNetworkKey("passphrase1");
                Assert.True(service.StartHostedNetwork());
                Assert.Equal(NativeMethods.WlanHostedNetworkState.Active, service.GetHostedNetworkStatus());
                Assert.Equal("CTHS_pc", service.GetHostedNetworkName());
                Assert.Equal("passphrase1", service.GetHostedNetworkKey());

                Assert.True(service.StopHostedNetwork());
                Assert.Equal(NativeMethods.WlanHostedNetworkState.Idle, service.GetHostedNetworkStatus());
            }
        }

        [Fact]
        public void ServiceRejectsLongNameAndShortKey()
        {
            using (var service = new HostedNetworkService())
            {
                // 33 characters is one past the 32-character SSID limit, and a 7-character key is
                // one short of the 8-character passphrase minimum.
                Assert.Throws<ArgumentOutOfRangeException>(() => service.SetHostedNetworkName(new string('s', 33)));
                Assert.Throws<ArgumentOutOfRangeException>(() => service.SetHostedNetworkKey("1234567"));
            }
        }

        [Fact]
        public void StartResumesTheHotspotAndClearsTheFlag()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.SetValue("ResumeHotspot", "1");
            }

            Invoke("OnStart", new object[] { new string[0] });

            Assert.Equal(NativeMethods.WlanHostedNetworkState.Active, Service().GetHostedNetworkStatus());
            // ResumeValue gives null for a missing key as well as a missing value, so this shows
            // the value was removed.
            Assert.Null(ResumeValue());
        }

        [Fact]
        public void SuspendWhileRunningSavesTheFlag()
        {
            Invoke("OnStart", new object[] { new string[0] });
            Assert.True(Service().StartHostedNetwork());

            // The hotspot was started just above, so the suspend handler finds it running and
            // stores the flag for the next OnStart.
            Invoke("OnPowerEvent", new object[] { PowerBroadcastStatus.Suspend });

            Assert.Equal("1", ResumeValue());
        }

        public void Dispose()
        {
            Invoke("OnShutdown", new object[0]);
            Environment.CurrentDirectory = folder;
            using (var key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                key.DeleteValue("ResumeHotspot", false);
            }
        }

        private object Invoke(string name, object[] args)
        {
            return host.GetType().GetMethod(name, Hidden).Invoke(host, args);
        }

        private HostedNetworkService Service()
        {
            // Reads the host's private service field, so calls on the result act on the same
            // hotspot the lifecycle methods drive.
            return (HostedNetworkService)host.GetType().GetField("service", Hidden).GetValue(host);
        }

        private static object ResumeValue()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyPath))
            {
                return key?.GetValue("ResumeHotspot");
            }
        }
    }
}
