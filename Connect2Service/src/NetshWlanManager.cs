using System.Diagnostics;

namespace Connect2.Service
{
    /// <summary>
    /// set the hostednetwork of wifi
    /// </summary>
    public class NetshWlanManager
    {
        /// <summary>
        /// the command of start hotspot
        /// </summary>
        private static string _StartHotspotCommand
        {
            get
            {
                return "wlan start hostednetwork";
            }
        }

        /// <summary>
        /// the command of stop hotspot
        /// </summary>
        private static string _StopHotspotCommand
        {
            get
            {
                return "wlan stop hostednetwork";
            }
        }

        /// <summary>
        /// set the wifi hostednetwork to start hotspot
        /// </summary>
        /// <returns></returns>
        public static int Start()
        {
            return _RunCommand(_StartHotspotCommand);
        }

        /// <summary>
        /// set the wifi hostednetwork to stop hotspot
        /// </summary>
        /// <returns></returns>
        public static int Stop()
        {
            return _RunCommand(_StopHotspotCommand);
        }

        /// <summary>
        /// use netsh to configure the hostednetwork info of wifi
        /// </summary>
        /// <param name="commands"></param>
        /// <returns></returns>
        private static int _RunCommand(string commands)
        {
            // -1 is returned when netsh cannot be started or throws. Otherwise netsh's own exit
            // code is returned.
            int r = -1;
            try
            {
                // UseShellExecute set to true starts netsh through the shell, so its output cannot
                // be read here. WaitForExit blocks the caller until netsh ends.
                var p = new Process
                {
                    StartInfo =
                    {
                        FileName = "netsh",
                        UseShellExecute = true,
                        Arguments = commands
                    }
                };
                p.Start();
                p.WaitForExit();
                r = p.ExitCode;
            }
            catch
            {
                // Ignore.
            }

            return r;
        }
    }
}
