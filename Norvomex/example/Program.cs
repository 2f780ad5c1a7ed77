using System;
using Norvomex.Softap.COM;

namespace Norvomex.Softap.Example
{
    /// <summary>
    /// Turns the hotspot on through SoftApSwitcher, prints its status and SSID, turns it off
    /// and prints the status again. Usage: Norvomex.Softap.Example.exe [ssid] [passphrase]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var ssid = args.Length > 0 ? args[0] : "NorvomexAp";
            var passphrase = args.Length > 1 ? args[1] : "norvomex-passphrase";

            using (var switcher = new SoftApSwitcher())
            {
                var status = switcher.TurnOn(ssid, passphrase);
                Console.WriteLine("TurnOn: {0}, SSID: {1}", status, switcher.GetActiveSsid());

                status = switcher.TurnOff();
                Console.WriteLine("TurnOff: {0}, SSID: {1}", status, switcher.GetActiveSsid() ?? "(none)");
                return status == SoftApStatus.Idle ? 0 : 1;
            }
        }
    }
}
