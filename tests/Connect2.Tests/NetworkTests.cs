/*
 * Checks NetworkManager's connection status and its failed hotspot start, and tests
 * NetshHostedNetworkManager against the netsh found first on PATH. The constructor walks up from
 * the test assembly's folder to the first folder holding stubs/netsh. It puts that folder at the
 * front of PATH and points NETSH_STATE at a fresh temp file; Dispose restores both variables and
 * deletes the file. The tests read netsh's own show output to confirm that the manager's calls
 * reached it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Connect2.Foundation.Native;
using Connect2.Models.Network;
using Xunit;

namespace Connect2.Tests
{
    /// <summary>
    /// The network check and the netsh hotspot. The netsh tests put the stand-in (stubs/netsh) first
    /// on PATH, with its state in a temporary file.
    /// </summary>
    public class NetworkTests : IDisposable
    {
        private readonly string path = Environment.GetEnvironmentVariable("PATH");
        private readonly string netshState = Environment.GetEnvironmentVariable("NETSH_STATE");
        private readonly string state = Path.GetTempFileName();

        public NetworkTests()
        {
            var dir = Path.GetDirectoryName(typeof(NetworkTests).Assembly.Location);
            // Climbs one parent per pass. TrimEnd drops a trailing separator so that
            // GetDirectoryName yields the parent rather than the same folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "netsh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }

            // Prepended so this netsh is found before any other on the search path when netsh is
            // started by name.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(dir, "stubs", "netsh") + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("NETSH_STATE", state);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("NETSH_STATE", netshState);
            File.Delete(state);
        }

        [Fact]
        public void StatusIsHasConnectionOnAMachineWithAConnectedInterface()
        {
            Assert.Equal(NetworkManagerStatus.HasConnection, NetworkManager.Instance.NetworkManagerStatus);
        }

        [Fact]
        public void HotspotThroughTheServiceFailsWithoutEndingTheProcess()
        {
            // Off Windows 10 the start goes through the hotspot service, which is not to be had
            // here: the attempt ends as not started, on the pool thread that made it.
            var manager = NetworkManager.Instance;
            // Reset to null so HasValue marks only this attempt's outcome. It is cleared again at
            // the end because the instance is shared with other tests.
            manager.IsHotspotStarted = null;
            // The private StartHostedNetwork takes the name, the key and a number; its outcome is
            // polled because it ends on a pool thread.
            typeof(NetworkManager).GetMethod("StartHostedNetwork", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(manager, new object[] { "CTHS_Test PC", "passphrase-1", 1000.0 });

            TransferLoopback.WaitUntil(() => manager.IsHotspotStarted.HasValue, "hotspot attempt");
            Assert.False(manager.IsHotspotStarted.Value);
            manager.IsHotspotStarted = null;
        }

        [Fact]
        public void NetshManagerStartsAndStopsTheHostedNetwork()
        {
            var manager = new NetshHostedNetworkManager();
            // With the state file still empty, netsh reports hosted network support; the next test
            // writes supported=No to turn it off.
            Assert.True(manager.IsHostedNetworkFunctionAvailable);

            manager.SetHostedNetworkName("CTHS_Test PC");
            manager.SetHostedNetworkKey("passphrase-1");
            Assert.True(manager.StartHostedNetwork());
            Assert.Equal(NativeMethods.WlanHostedNetworkState.Active, manager.GetHostedNetworkStatus());
            var shown = Netsh("wlan show hostednetwork");
            // The expected strings match netsh's column padding exactly, so any change in spacing
            // breaks them.
            Assert.Contains("SSID name              : \"CTHS_Test PC\"", shown);
            Assert.Contains("Status                 : Started", shown);
            Assert.Contains("User security key      : passphrase-1", Netsh("wlan show hostednetwork setting=security"));

            Assert.True(manager.StopHostedNetwork());
            Assert.Equal(NativeMethods.WlanHostedNetworkState.Idle, manager.GetHostedNetworkStatus());
            Assert.Contains("Status                 : Not started", Netsh("wlan show hostednetwork"));
        }

        [Fact]
        public void NetshManagerIsNotAvailableWhenTheDriverLacksTheHostedNetwork()
        {
            File.WriteAllText(state, "supported=No\n");

            Assert.False(new NetshHostedNetworkManager().IsHostedNetworkFunctionAvailable);
        }

        [Fact]
        public void NetshManagerKeepsTheOldNameWhenNetshRefusesANewOne()
        {
            var manager = new NetshHostedNetworkManager();
            manager.SetHostedNetworkName("CTHS_Test");

            // netsh refuses both the quoted name and the 33-character one, and each refused set
            // leaves the earlier name in the manager and in netsh's state.
            manager.SetHostedNetworkName("CTHS_\"quoted\"");
            manager.SetHostedNetworkName(new string('x', 33));

            Assert.Equal("CTHS_Test", manager.GetHostedNetworkName());
            Assert.Contains("SSID name              : \"CTHS_Test\"", Netsh("wlan show hostednetwork"));
        }

        private static string Netsh(string arguments)
        {
            // Redirecting output needs UseShellExecute off. The output is read in full before
            // WaitForExit, so a full pipe cannot stall the child.
            var info = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
