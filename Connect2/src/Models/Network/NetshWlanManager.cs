/*
 * Drives the Windows netsh tool to set the name and key of a hosted wireless network, start and
 * stop it, and check whether the driver supports it. The name and key setters reject any value
 * that contains a double quote and return -1 without running netsh. Otherwise each value is placed
 * inside a quoted netsh argument. Commands run through RunCommand, which starts a hidden netsh,
 * waits for it and returns its exit code, or -1 if it could not start. The support check captures
 * netsh output instead and searches the driver report.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Connect2.Models.Network
{
  public class NetshWlanManager
  {
    #region private const string

    private const string SetHotspotNameCommand = "wlan set hostednetwork mode=allow ssid=\"{0}\"";
    private const string SetHotspotKeyCommand = "wlan set hostednetwork mode=allow key=\"{0}\"";
    private const string StartHotspotCommand = "wlan start hostednetwork";
    private const string StopHotspotCommand = "wlan stop hostednetwork";
    private const string ShowDriversCommand = "wlan show drivers";

    #endregion


    public static int Start()
    {
      return RunCommand(StartHotspotCommand);
    }

    public static int SetHotspotName(string name)
    {
      // A double quote would close the quoted ssid or key early, and the text after it would reach
      // netsh as extra arguments. A null value passes this check and formats as empty quotes.
      if (!IsSafeArgument(name))
        return -1;
      return RunCommand(string.Format(SetHotspotNameCommand, name));
    }

    public static int SetHotspotKey(string key)
    {
      if (!IsSafeArgument(key))
        return -1;
      return RunCommand(string.Format(SetHotspotKeyCommand, key));
    }

    public static int Stop()
    {
      return RunCommand(StopHotspotCommand);
    }

    /// <summary>
    /// Whether the wireless driver offers the hosted network ("Hosted network supported : Yes" in
    /// netsh's driver report). False if netsh cannot run or fails.
    /// </summary>
    public static bool IsHostedNetworkSupported()
    {
      try
      {
        // Redirecting output requires UseShellExecute to be false.
        var process = new Process
                        {
                          StartInfo =
                            {
                              FileName = "netsh",
                              UseShellExecute = false,
                              RedirectStandardOutput = true,
                              CreateNoWindow = true,
                              Arguments = ShowDriversCommand
                            }
                        };
        process.Start();
        // The output is read to the end before WaitForExit, so netsh cannot block on a full output
        // pipe.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // The \s* lets any spacing around the colon match. A nonzero exit code gives false even
        // when the text matches.
        return process.ExitCode == 0 && Regex.IsMatch(output, @"Hosted network supported\s*:\s*Yes");
      }
      catch
      {
        return false;
      }
    }

    private static bool IsSafeArgument(string value)
    {
      return value == null || value.IndexOf('"') < 0;
    }

    private static int RunCommand(string commands)
    {
      // The value stays -1 if creating or starting netsh throws, because the empty catch ignores
      // the error.
      var result = -1;
      try
      {
        var process = new Process
                        {
                          StartInfo =
                            {
                              FileName = "netsh",
                              UseShellExecute = true,
                              Arguments = commands,
                              WindowStyle = ProcessWindowStyle.Hidden
                            }
                        };
        process.Start();
        process.WaitForExit();
        result = process.ExitCode;
      }
      catch
      {
      }
      return result;
    }
  }
}
